/*
 * Checks in the background for a newer game client, offers to install it, and manages the folder
 * choice for the Essence client. A DispatcherTimer calls RequestClientUpdateCheck, which skips,
 * shares or defers a check depending on maintenance, an open prompt or a busy window.
 * CheckForClientUpdateAsync fetches the manifest off the UI thread and stores a
 * PendingClientUpdate when local patch state is stale or the executable is missing.
 * TryShowPendingClientUpdate shows the Yes/No prompt only when the window is idle and visible.
 * _clientOperationGeneration and _clientUpdateCheckDeferred tie checks to client operations, so
 * stale results are dropped and checks rerun once the window is free.
 */
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Models;
using Updater.UtilsClasses;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Forms;

namespace Updater;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private DispatcherTimer _clientUpdateTimer;
    private Task _clientUpdateCheckTask;
    /// <summary>
    /// Set when a check was skipped because the window was busy, or its result was dropped as
    /// stale; ResumeDeferredClientUpdateCheck clears it by running a fresh check.
    /// </summary>
    private bool _clientUpdateCheckDeferred;
    /// <summary>
    /// Incremented by OnClientOperationStarting; a check captures it at start and discards its
    /// result if the value changed before it finished.
    /// </summary>
    private int _clientOperationGeneration;
    /// <summary>
    /// Result of the last check, waiting for a prompt; null means nothing to offer.
    /// TryShowPendingClientUpdate takes and clears it, so each result prompts at most once.
    /// </summary>
    private PendingClientUpdate _pendingClientUpdate;
    /// <summary>
    /// Non-null only while the prompt is shown modally; new checks and prompts both bail out while
    /// it is set.
    /// </summary>
    private NotificationWindow _clientUpdateDialog;
    private const string EssenceDeliveryBaseUrl = "https://patch.launcher.example/essence/";
    /// <summary>
    /// ToEssenceOriginUrl swaps the EssenceDeliveryBaseUrl prefix for this base and keeps the rest
    /// of the path.
    /// </summary>
    private const string EssenceOriginBaseUrl = "http://203.0.113.10/essence/";
    private const string EssencePatchUrl = EssenceDeliveryBaseUrl + "patch/";
    private const string EssenceGameStartPath = "system/l2.exe";
    private const string EssenceDefaultDirectoryName = "RaldaRaEssence";
    private const string EssenceStateFileName = "essence.txt";
    private string _essenceSavePath;
    private int _downloadGeneration;
    private volatile bool _hasError;
    private long _allBytes;
    private const int VERSION = 22;
    private const string DISPLAY_VERSION = "1.21";
    private volatile bool _isPaused;
    private bool _isPauseSupported;
    private bool _isBusy;
    private bool _isUpdateCompleted;
    private bool _isGameStarting;
    private NotifyIcon _trayIcon;
    private ContextMenuStrip _trayMenu;
    private Task _activeOperation;
    private Task _initializationTask;
    private bool _isInitialized;
    private bool _isClosingRequested;
    private bool _allowClose;
    private NewsFeed _cachedNewsFeed;
    private bool _isNewsLoaded;
    private bool _isNewsLoading;
    private const string LauncherServerName = "RaldaRa";
    private const string LauncherServerCode = "SG";
    private const string GameDirectoryArgument = "--game-dir";
    private const string LauncherStateDirectoryName = "RaldaRa";
    private const string LauncherStateFileName = "game_dir.txt";
    private const string DefaultGameDirectoryName = "RaldaRa";
    private const string DeliveryBaseUrl = "https://patch.launcher.example/main/";
    private const string DeliveryPatchReleasesUrl = DeliveryBaseUrl + "patch_releases/";
    private const string PublicBaseUrl = "https://launcher.example/client/";
    private const string OriginBaseUrl = "http://203.0.113.10/main/";
    private const string PublicUpdaterUrl = PublicBaseUrl + "updater/";
    private const string OriginUpdaterUrl = OriginBaseUrl + "updater/";
    private const string PublicPatchUrl = PublicBaseUrl + "patch/";
    private const string OriginPatchUrl = OriginBaseUrl + "patch/";
    private const string PublicPatchReleasesUrl = PublicBaseUrl + "patch_releases/";
    private const string OriginPatchReleasesUrl = OriginBaseUrl + "patch_releases/";
    private const string OriginServerStatusUrl = OriginBaseUrl + "status/server_status.json";
    private const string ProjectDescriptionUrl = "https://description.example/project.html";
    private const int DisplayedOnlineMultiplier = 3;
    private ServerStatusFeed _cachedServerStatus;
    private bool _isServerStatusLoading;
    private DispatcherTimer _serverStatusRefreshTimer;
    private string _lastServerStatusVisualSignature;
    private bool _isStartupRedirecting;
    private bool _isEssenceSelected;
    private const string PvpServerDisplayName = "RaldaRa PvP";
    private const string EssenceServerDisplayName = "RaldaRa Essence";
    private const string EssenceAccentColor = "#7FB4D9";
    private LocString _info;
    private LocString _downloadInfo;
    private string _downloadSpeed;
    private bool _shouldAnimateProgress;
    private DoubleAnimation _progressOpacityAnimation;
    private volatile bool _isDownloadFlag;
    private volatile bool _isUnpackingFlag;
    private volatile bool _isQuestion;
    private bool _isSearching;
    private string _newsLoadedLang;
    private int _newsLoadGeneration;

    private void InitializeClientUpdateChecks()
    {
        // Background priority lets ticks wait behind input and rendering work on the UI thread.
        _clientUpdateTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = ClientUpdateCheckInterval
        };
        _clientUpdateTimer.Tick += ClientUpdateTimer_Tick;
        _clientUpdateTimer.Start();
    }

    private void ClientUpdateTimer_Tick(object sender, EventArgs e)
    {
        _ = RequestClientUpdateCheck();
    }

    /// <summary>
    /// Guard order matters: maintenance returns before the busy test, so a maintenance window never
    /// sets the deferred flag. A running check is returned as is, so callers share one task instead
    /// of starting a second fetch.
    /// </summary>
    private Task RequestClientUpdateCheck(bool startup = false)
    {
        if (!_isInitialized || _isClosingRequested || _clientUpdateDialog != null)
        {
            return Task.CompletedTask;
        }

        if (_clientUpdateCheckTask != null && !_clientUpdateCheckTask.IsCompleted)
        {
            return _clientUpdateCheckTask;
        }

        if (_updateConfig.IsUnderMaintenance)
        {
            if (startup)
            {
                // Only the startup check reports maintenance and keeps the start button disabled;
                // timer ticks stay silent.
                Info = _maintenanceStr;
                IsUpdateCompleted = false;
            }

            return Task.CompletedTask;
        }

        if (IsBusy)
        {
            // Busy means an install or another operation owns the window;
            // ResumeDeferredClientUpdateCheck reruns the check when it ends.
            _clientUpdateCheckDeferred = true;
            return Task.CompletedTask;
        }

        _clientUpdateCheckDeferred = false;
        _clientUpdateCheckTask = CheckForClientUpdateAsync(startup);
        return _clientUpdateCheckTask;
    }

    private async Task CheckForClientUpdateAsync(bool startup)
    {
        // Root, patch URL and generation are captured before the await so the result can be
        // compared against the state at completion.
        string root = ActiveGameRoot;
        string patchUrl = GetPatchPath();
        int generation = _clientOperationGeneration;
        if (startup)
        {
            // Only the startup check blocks the window and writes progress text.
            IsBusy = true;
            Info = Loc(
                "Проверка обновления клиента...",
                "Checking for game updates...",
                "กำลังตรวจสอบอัปเดตเกม...");
        }

        try
        {
            // Linked to the window lifetime token so closing cancels the fetch, with a 45-second
            // cap on top.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(45));

            string activePatchUrl = null;
            UpdateInfoModel info = await Task.Run(() =>
            {
                // GetUpdateInfoWithFallback fills activePatchUrl, which is later passed with the
                // manifest to ResolvePatchDownloadUrl.
                UpdateInfoModel model = GetUpdateInfoWithFallback(patchUrl, timeout.Token, out activePatchUrl);
                foreach (FileModel file in UpdateUtils.GetAllFileInfos(model.Folder, UpdateTypes.Full, model.Folder.Name))
                {
                    UpdateUtils.GetFilePath(root, file);
                }

                timeout.Token.ThrowIfCancellationRequested();
                return model;
            }, timeout.Token);

            if (_isClosingRequested)
            {
                return;
            }

            // A client operation started, or the active root changed (for example by switching
            // client) during the fetch, so the result describes an old state; the deferred flag
            // makes it run again.
            if (generation != _clientOperationGeneration || !PathsEqual(root, ActiveGameRoot))
            {
                _clientUpdateCheckDeferred = true;
                return;
            }

            string resolvedPatchUrl = ResolvePatchDownloadUrl(activePatchUrl, info);
            // Up to date requires local patch state to match version, resolved URL and manifest
            // hash, and the executable to exist. Example: matching state but a deleted executable
            // still stores a pending update.
            bool clientCurrent = LocalPatchState.IsCurrent(
                root,
                info.Version,
                resolvedPatchUrl,
                info.ManifestSha256);

            _pendingClientUpdate = clientCurrent && HasGameExecutable(root)
                ? null
                : new PendingClientUpdate
                {
                    Root = root,
                    PatchUrl = resolvedPatchUrl,
                    Info = info
                };

            if (startup)
            {
                Info = _startText;
            }
        }
        catch (Exception)
        {
            if (startup && !_isClosingRequested)
            {
                Info = Loc(
                    "Не удалось проверить обновление. Повторите проверку позже.",
                    "Could not check for updates. Try checking again later.",
                    "ตรวจสอบอัปเดตไม่สำเร็จ โปรดลองตรวจสอบอีกครั้งภายหลัง");
            }
        }
        finally
        {
            if (startup && !_isClosingRequested)
            {
                IsBusy = false;
                // The start button is enabled only when an executable exists, whatever the check
                // found.
                IsUpdateCompleted = HasGameExecutable(ActiveGameRoot);
            }

            if (!_isClosingRequested)
            {
                // Posted to the Background queue so it runs after this method returns. It also
                // runs after the early returns above, picking up a deferred flag set while the
                // fetch was in flight.
                Dispatcher.BeginInvoke(new Action(ResumeDeferredClientUpdateCheck), DispatcherPriority.Background);
            }
        }

        // Not reached after the early returns; the prompt's own guards decide whether anything is
        // shown.
        TryShowPendingClientUpdate();
    }

    /// <summary>
    /// Any exception while building the path or probing the file counts as no executable.
    /// </summary>
    private bool HasGameExecutable(string root)
    {
        try
        {
            return File.Exists(GetGameExecutablePath(root));
        }
        catch
        {
            return false;
        }
    }

    private NotificationWindow CreateClientUpdateDialog()
    {
        return new NotificationWindow(
            T("Обновление клиента игры", "Game Client Update", "อัปเดตไคลเอนต์เกม"),
            T("Доступно новое обновление клиента игры. Обновить?",
              "A new game client update is available. Update now?",
              "มีอัปเดตใหม่สำหรับไคลเอนต์เกม ต้องการอัปเดตตอนนี้หรือไม่?"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Asterisk,
            T("Обновить", "Update", "อัปเดต"),
            T("Позже", "Later", "ภายหลัง"));
    }

    /// <summary>
    /// Shows the prompt only when the window is visible, not minimized, idle and has no visible
    /// owned window, so it never stacks on another dialog. If any guard fails the pending update is
    /// kept, and OnActivated, OnStateChanged or ResumeDeferredClientUpdateCheck try again later.
    /// </summary>
    private void TryShowPendingClientUpdate()
    {
        if (_pendingClientUpdate == null ||
            _clientUpdateDialog != null ||
            _isClosingRequested ||
            IsBusy ||
            _isGameStarting ||
            _updateConfig.IsUnderMaintenance ||
            !IsVisible ||
            WindowState == WindowState.Minimized ||
            OwnedWindows.Cast<Window>().Any(window => window.IsVisible))
        {
            return;
        }

        PendingClientUpdate pendingUpdate = _pendingClientUpdate;
        // Cleared before the re-checks below, so a result that no longer applies is dropped
        // instead of being retried.
        _pendingClientUpdate = null;
        if (!PathsEqual(pendingUpdate.Root, ActiveGameRoot))
        {
            return;
        }

        // No prompt for an Essence folder without an executable; with IsUpdateCompleted false its
        // start button reads INSTALL instead.
        if (IsEssenceActive && !HasGameExecutable(pendingUpdate.Root))
        {
            return;
        }

        // The client may have been updated between the check and now; if so, there is nothing to
        // offer.
        if (HasGameExecutable(pendingUpdate.Root) &&
            LocalPatchState.IsCurrent(
                pendingUpdate.Root,
                pendingUpdate.Info.Version,
                pendingUpdate.PatchUrl,
                pendingUpdate.Info.ManifestSha256))
        {
            return;
        }

        bool yes;
        // The finally block clears the reference even if ShowDialog throws; otherwise the guards
        // in RequestClientUpdateCheck and TryShowPendingClientUpdate would block every later check
        // and prompt.
        try
        {
            _clientUpdateDialog = CreateClientUpdateDialog();
            _clientUpdateDialog.Owner = this;
            _clientUpdateDialog.ShowDialog();
            yes = _clientUpdateDialog.Result == MessageBoxResult.Yes;
        }
        finally
        {
            _clientUpdateDialog = null;
        }

        // The prompt is modal and may stay open a long time, so closing and the active root are
        // checked again before acting on the answer.
        if (_isClosingRequested || !PathsEqual(pendingUpdate.Root, ActiveGameRoot))
        {
            return;
        }

        if (yes)
        {
            StartUpdateTask(UpdateTypes.Full, true);
            return;
        }

        Info = Loc(
            "Обновление отложено",
            "Update postponed",
            "เลื่อนการอัปเดตแล้ว");
    }

    /// <summary>
    /// Called before a client operation starts; the new generation makes any in-flight check
    /// discard its result, and the flag makes it rerun afterwards.
    /// </summary>
    private void OnClientOperationStarting()
    {
        _clientOperationGeneration++;
        _pendingClientUpdate = null;
        if (_clientUpdateCheckTask != null && !_clientUpdateCheckTask.IsCompleted)
        {
            _clientUpdateCheckDeferred = true;
        }
    }

    private void ResumeDeferredClientUpdateCheck()
    {
        if (_isClosingRequested || IsBusy)
        {
            return;
        }

        // A deferred check takes priority over showing an older result, because the new check
        // calls TryShowPendingClientUpdate itself when it ends.
        if (_clientUpdateCheckDeferred)
        {
            _ = RequestClientUpdateCheck();
            return;
        }

        TryShowPendingClientUpdate();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (!_isClosingRequested)
        {
            // Posted at Background priority so the prompt appears after activation has finished,
            // not in the middle of it.
            Dispatcher.BeginInvoke(new Action(TryShowPendingClientUpdate), DispatcherPriority.Background);
        }
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState != WindowState.Minimized && !_isClosingRequested)
        {
            // Restoring from minimized makes the window eligible for the prompt again.
            Dispatcher.BeginInvoke(new Action(TryShowPendingClientUpdate), DispatcherPriority.Background);
        }
    }

    private void StopClientUpdateChecks()
    {
        if (_clientUpdateTimer != null)
        {
            _clientUpdateTimer.Stop();
            _clientUpdateTimer.Tick -= ClientUpdateTimer_Tick;
            _clientUpdateTimer = null;
        }

        _pendingClientUpdate = null;
        // Closing an open prompt ends its ShowDialog, and the finally block in
        // TryShowPendingClientUpdate then clears _clientUpdateDialog.
        _clientUpdateDialog?.Close();
    }

    private bool IsEssenceActive => _isEssenceSelected;

    /// <summary>
    /// Essence is selected but no install folder has been chosen yet.
    /// </summary>
    private bool IsEssenceFolderPending => IsEssenceActive && string.IsNullOrWhiteSpace(_essenceSavePath);

    /// <summary>
    /// Null while IsEssenceFolderPending holds.
    /// </summary>
    private string ActiveGameRoot => IsEssenceActive ? _essenceSavePath : SavePath;

    private bool IsEssenceRoot(string root)
    {
        return !string.IsNullOrWhiteSpace(_essenceSavePath) && PathsEqual(root, _essenceSavePath);
    }

    /// <summary>
    /// The configured URL is used only when it is absolute HTTPS, has no user info and lies under
    /// EssenceDeliveryBaseUrl; anything else, including a plain HTTP URL, falls back to
    /// EssencePatchUrl.
    /// </summary>
    private string GetEssencePatchPath()
    {
        string configuredUrl = _updateConfig?.EssencePatchPath;
        if (!string.IsNullOrWhiteSpace(configuredUrl) &&
            Uri.TryCreate(configuredUrl.Trim(), UriKind.Absolute, out Uri parsedUrl) &&
            parsedUrl.Scheme == Uri.UriSchemeHttps &&
            string.IsNullOrEmpty(parsedUrl.UserInfo) &&
            IsEssencePatchUrl(configuredUrl))
        {
            return configuredUrl.Trim();
        }

        return EssencePatchUrl;
    }

    private static bool IsEssencePatchUrl(string url)
    {
        return StartsWithUrl(url?.Trim(), EssenceDeliveryBaseUrl);
    }

    /// <summary>
    /// URLs outside the delivery base are returned unchanged. For example, EssencePatchUrl maps to
    /// EssenceOriginBaseUrl followed by "patch/".
    /// </summary>
    private static string ToEssenceOriginUrl(string url)
    {
        if (!IsEssencePatchUrl(url))
        {
            return url;
        }

        return EssenceOriginBaseUrl + url.Trim().Substring(EssenceDeliveryBaseUrl.Length);
    }

    private string GetEssenceStatePath()
    {
        string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(baseDir, LauncherStateDirectoryName, EssenceStateFileName);
    }

    /// <summary>
    /// Reads the file written by SaveEssenceState: the first line is a marker that is not checked,
    /// and the second holds the folder. A folder that IsUnsafeGameDirectory rejects, or for which
    /// any of these checks throws, is dropped, which leaves Essence waiting for a folder.
    /// </summary>
    private void LoadEssenceState()
    {
        try
        {
            string statePath = GetEssenceStatePath();
            if (!File.Exists(statePath))
            {
                return;
            }
            string[] lines = File.ReadAllLines(statePath, Encoding.UTF8);
            string storedPath = lines.Length > 1 ? lines[1].Trim() : null;
            _essenceSavePath = string.IsNullOrWhiteSpace(storedPath) ? null : storedPath;
            if (_essenceSavePath != null)
            {
                try
                {
                    if (IsUnsafeGameDirectory(Path.GetFullPath(_essenceSavePath)))
                    {
                        _essenceSavePath = null;
                    }
                    else
                    {
                        EnsureSeparateClientFolders(GetConfiguredGameDirectory(), _essenceSavePath);
                    }
                }
                catch
                {
                    _essenceSavePath = null;
                }
            }
        }
        catch
        {
            _essenceSavePath = null;
        }
    }

    private void SaveEssenceState()
    {
        try
        {
            string statePath = GetEssenceStatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            // With no folder the second line is empty, and LoadEssenceState reads that back as
            // null.
            File.WriteAllLines(statePath, new[] { "1", _essenceSavePath ?? string.Empty }, Encoding.UTF8);
        }
        catch
        {
            // The Essence selection remains valid even if local state cannot be persisted.
        }
    }

    private string GetEssenceStateLabel()
        => T("ОТКРЫТЫЙ БЕТА-ТЕСТ", "OPEN BETA", "เบต้าเปิด");

    private string GetStartButtonText()
    {
        // INSTALL appears only for Essence while IsUpdateCompleted is false; every other case
        // reads START GAME.
        return IsEssenceActive && !IsUpdateCompleted
            ? T("УСТАНОВИТЬ", "INSTALL", "ติดตั้ง")
            : T("ЗАПУСТИТЬ", "START GAME", "เริ่มเกม");
    }

    private void RefreshStartButtonText()
    {
        if (StartButtonText != null)
        {
            StartButtonText.Text = GetStartButtonText();
        }
    }
}
