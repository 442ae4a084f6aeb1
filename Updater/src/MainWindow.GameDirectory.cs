/*
 * Handles the window's startup, tray icon and shutdown, and the choice and checking of the game
 * install folder. It also loads the update config and patch manifests from a list of candidate
 * HTTPS endpoints, works out the patch and archive download base URLs, and runs updates on a
 * background task. A chosen folder goes through SaveGameDirectory and PrepareGameDirectory, which
 * normalize it, test that it is writable and move unsafe picks into a RaldaRa child folder.
 * RedirectToGameRootLauncherIfNeeded then copies the launcher into that folder and starts the copy
 * in place of this process. Closing always runs through ShutdownLauncher: OnClosing cancels any
 * close until _allowClose is set, and ShutdownLauncher cancels _lifetimeCts and _cts and awaits
 * the running tasks before it closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Properties;
using Updater.UtilsClasses;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;

namespace Updater
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Tries each candidate manifest URL in order and returns the first manifest that loads and
        /// lists at least one file, setting activePatchUrl to that candidate. Cancellation is
        /// rethrown at once. Any other failure is kept, and the next candidate is tried. When every
        /// candidate fails, the last failure is thrown. When no candidate was tried at all, an
        /// InvalidOperationException is thrown.
        /// </summary>
        private DataContractModels.UpdateInfoModel GetUpdateInfoWithFallback(string preferredPatchUrl, CancellationToken token, out string activePatchUrl)
        {
            Exception lastError = null;
            foreach (string candidatePatchUrl in GetPatchManifestCandidateUrls(preferredPatchUrl))
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    var info = DownloadUtils.GetUpdateInfo(candidatePatchUrl, token);
                    // A manifest that parses but has no file entries counts as a failure, so the
                    // next mirror gets its turn rather than the update seeing nothing to check.
                    if (UpdateUtils.GetAllFileInfos(info.Folder, Models.UpdateTypes.Full, info.Folder.Name).Count == 0)
                        throw new InvalidDataException("The patch manifest has no files to check.");
                    activePatchUrl = candidatePatchUrl;
                    return info;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            throw lastError ?? new InvalidOperationException("Unable to load UpdateInfo.xml.");
        }

        /// <summary>
        /// The preferred URL always comes first. An essence URL only falls back to EssencePatchUrl,
        /// never to the public mirrors. DistinctUrls drops blanks and any repeats, ignoring case
        /// and a trailing slash, so a preferred URL that equals a mirror is not fetched twice.
        /// </summary>
        private static IEnumerable<string> GetPatchManifestCandidateUrls(string preferredPatchUrl)
        {
            if (IsEssencePatchUrl(preferredPatchUrl))
                return DistinctUrls(preferredPatchUrl, EssencePatchUrl);

            return DistinctUrls(
                preferredPatchUrl,
                "https://patch.launcher.example/client/patch/",
                PublicPatchUrl);
        }

        private static string ResolvePatchDownloadUrl(string fallbackPatchUrl, DataContractModels.UpdateInfoModel updateInfo)
        {
            string patchBaseUrl = updateInfo?.PatchBaseUrl?.Trim();
            if (!string.IsNullOrWhiteSpace(patchBaseUrl))
                return AlignPatchBaseUrlWithActivePatchUrl(fallbackPatchUrl, patchBaseUrl).TrimEnd('/', '\\');

            return (fallbackPatchUrl ?? string.Empty).TrimEnd('/', '\\');
        }

        /// <summary>
        /// Only an absolute https URL is accepted, and anything else returns an empty string. The
        /// result ends in exactly one slash, which ResolveImmutableArchiveUrl needs so that the
        /// relative archive path is appended and does not replace the last segment.
        /// </summary>
        private static string ResolveArchiveDownloadUrl(DataContractModels.UpdateInfoModel updateInfo)
        {
            string archiveBaseUrl = updateInfo?.ArchiveBaseUrl?.Trim();
            if (string.IsNullOrWhiteSpace(archiveBaseUrl)
                || !Uri.TryCreate(archiveBaseUrl, UriKind.Absolute, out Uri uri)
                || uri.Scheme != Uri.UriSchemeHttps)
                return string.Empty;

            return uri.AbsoluteUri.TrimEnd('/') + "/";
        }

        private static string ResolveImmutableArchiveUrl(string archiveBaseUrl, DataContractModels.FileModel file)
        {
            // Backslashes become forward slashes and leading slashes are removed, so the path is
            // always treated as relative to the archive base.
            string archivePath = file?.ArchivePath?
                .Replace('\\', '/')
                .TrimStart('/');
            // Only paths shaped like objects/v<digits>/<2 hex>/<64 hex>.zip are accepted, ignoring
            // case, for example "objects/v1/ab/" followed by 64 hex digits and ".zip". Any other
            // shape, including one with ".." segments, gives null. The two-hex folder is not
            // checked against the file name.
            if (string.IsNullOrWhiteSpace(archiveBaseUrl)
                || string.IsNullOrWhiteSpace(archivePath)
                || !Regex.IsMatch(archivePath, @"^objects/v[0-9]+/[0-9a-f]{2}/[0-9a-f]{64}\.zip$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return null;

            // The base is checked again here because callers may pass a value that did not come
            // from ResolveArchiveDownloadUrl.
            if (!Uri.TryCreate(archiveBaseUrl, UriKind.Absolute, out Uri baseUri)
                || baseUri.Scheme != Uri.UriSchemeHttps)
                return null;

            // Relative URI resolution keeps the base path only up to its last slash, so a base
            // without a trailing slash would lose its final segment.
            return new Uri(baseUri, archivePath).AbsoluteUri;
        }

        /// <summary>
        /// When the active manifest came from OriginPatchUrl, a manifest base on any known releases
        /// host is moved to OriginPatchReleasesUrl, so downloads go to the same origin as the
        /// manifest. Otherwise the manifest's base is used as given.
        /// </summary>
        private static string AlignPatchBaseUrlWithActivePatchUrl(string activePatchUrl, string patchBaseUrl)
        {
            if (StartsWithUrl(activePatchUrl, OriginPatchUrl))
                return ReplaceKnownBaseUrl(patchBaseUrl, OriginPatchReleasesUrl);

            return patchBaseUrl;
        }

        /// <summary>
        /// Swaps the first known releases prefix that url starts with, ignoring case, for the
        /// replacement and keeps the rest. For example, DeliveryPatchReleasesUrl + "v2/a.zip"
        /// becomes OriginPatchReleasesUrl + "/v2/a.zip", with a single slash between them. A blank
        /// or unknown url is returned unchanged.
        /// </summary>
        private static string ReplaceKnownBaseUrl(string url, string replacementBaseUrl)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            string replacement = EnsureTrailingSlash(replacementBaseUrl);
            string[] knownBaseUrls =
            {
                DeliveryPatchReleasesUrl,
                PublicPatchReleasesUrl,
                OriginPatchReleasesUrl
            };

            foreach (string knownBaseUrl in knownBaseUrls)
            {
                string candidate = EnsureTrailingSlash(knownBaseUrl);
                if (url.StartsWith(candidate, StringComparison.OrdinalIgnoreCase))
                    return replacement + url.Substring(candidate.Length);
            }

            return url;
        }

        /// <summary>
        /// Must be called on the UI thread, because TaskScheduler.FromCurrentSynchronizationContext
        /// needs its synchronization context, and UpdateEnd is then run there. A pending essence
        /// folder turns the request into BeginEssenceInstall. Any previous operation's token source
        /// is cancelled and disposed before a new one is made.
        /// </summary>
        private void StartUpdateTask(Updater.Models.UpdateTypes type, bool useHashCache = true)
        {
            if (!CanStartOperation())
                return;
            if (IsEssenceFolderPending)
            {
                BeginEssenceInstall();
                return;
            }
            OnClientOperationStarting();

            // Busy and pause flags are set before the task starts, so the UI shows the operation
            // at once.
            _isPauseSupported = true;
            IsPaused = false;
            IsBusy = true;
            IsUpdateCompleted = false;
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The patch path is read here on the UI thread, and the background task only gets the
            // resulting string.
            string patchUrl = GetPatchPath();

            // The continuation has no TaskContinuationOptions, so UpdateEnd runs after success,
            // failure or cancellation. This includes a token cancelled before the task started, in
            // which case UpdateStart never runs.
            _activeOperation = Task.Factory.StartNew(() =>
            {
                UpdateStart(type, patchUrl, token, useHashCache);
            }, token)
            .ContinueWith(UpdateEnd, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Each LocString holds one text per supported language, in the same language order as the
        /// T calls below.
        /// </summary>
        private LocString _startText = new LocString("Готов к работе", "Ready to work", "พร้อมใช้งาน");
        private LocString _initText = new LocString("Инициализация", "Initialization", "กำลังเริ่มต้น");
        private LocString _cancelText = new LocString("Отменено пользователем", "Cancelled by user", "ยกเลิกโดยผู้ใช้");
        private LocString _getUpdateInfo = new LocString("Получение информации об обновлении", "Getting update information", "กำลังรับข้อมูลอัปเดต");
        private LocString _createFolders = new LocString("Создание папок", "Creating folders", "กำลังสร้างโฟลเดอร์");
        private LocString _updateSuccess = new LocString("Обновление завершено успешно", "Update completed successfully", "อัปเดตเสร็จสมบูรณ์");
        private LocString _updateError = new LocString("Произошли ошибки при обновлении", "Errors occurred during update", "เกิดข้อผิดพลาดระหว่างอัปเดต");
        private LocString _checkFiles = new LocString("Проверка файлов для обновления", "Checking files for update", "กำลังตรวจสอบไฟล์สำหรับอัปเดต");
        private LocString _downloadAndInstallFiles = new LocString("Загрузка и установка файлов игры", "Downloading and installing game files", "กำลังดาวน์โหลดและติดตั้งไฟล์เกม");
        private LocString _cleanExtraFiles = new LocString("Удаление лишних файлов", "Removing obsolete files", "กำลังลบไฟล์ที่ไม่จำเป็น");
        private LocString _selfUpdateStr = new LocString("Доступна новая версия лаунчера", "New version of updater is available", "มีเวอร์ชันใหม่ของลอนเชอร์");
        private LocString _maintenanceStr = new LocString("Лаунчер находится на обслуживании. Скачайте патч с сайта.", "Updater is under maintenance. Please download the patch from the website.", "ลอนเชอร์อยู่ระหว่างการบำรุงรักษา โปรดดาวน์โหลดแพตช์จากเว็บไซต์");

        private readonly object _unpackingLock = new object();
        /// <summary>
        /// Starts at the public updater endpoint and is replaced by GetUpdateConfig with whichever
        /// candidate actually returned a config.
        /// </summary>
        private string _updateUrl = PublicUpdaterUrl;
        private string _patchDownloadUrl = "";
        /// <summary>
        /// Stays empty until a manifest supplies a valid https ArchiveBaseUrl. An empty value means
        /// no archive source.
        /// </summary>
        private string _archiveDownloadUrl = "";
        private string _savePath = string.Empty;
        private string _rootFolderName = "";
        /// <summary>
        /// Replaced for each operation by StartUpdateTask. _lifetimeCts, by contrast, is cancelled
        /// only once, by ShutdownLauncher.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Created in the set state, so anything waiting on the gate passes until it is reset.
        /// </summary>
        private readonly ManualResetEventSlim _pauseGate = new ManualResetEventSlim(true);
        private UpdateConfig _updateConfig = new UpdateConfig();
        private readonly CancellationTokenSource _lifetimeCts = new CancellationTokenSource();
        private bool _serverStatusUnavailable = true;
        private double _progressFull = 100;
        private double _progressFile = 100;
        private double _maxProgressFile = 100;
        private double _maxProgressFull = 100;
        /// <summary>
        /// Both start at -1, so they differ from any non-negative value on the first comparison.
        /// </summary>
        private int _lastRenderedProgressPercent = -1;
        private int _lastRenderedProgressBucket = -1;
        private double _progressBarContainerWidth = 1160;

        #region Ctor()

        /// <summary>
        /// The network settings and the AssemblyResolve handler are set up before
        /// InitializeComponent, so they are in place while XAML loads. Any failure is shown with
        /// its stack trace and then rethrown, so construction of the window fails.
        /// </summary>
        public MainWindow()
        {
            try
            {
                // ServicePointManager settings apply to the whole process and cover every later
                // HTTP request made through it.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                InitializeComponent();
                SetLanguage();
                CreateCommands();
                InitializeTrayIcon();
                DataContext = this;
                OnPropertyChanged("LauncherPath");
                OnPropertyChanged("GameClientPath");
                RefreshPathFields();
                Info = _startText;

                Title = "RaldaRa Launcher";
                // The timer is only created and wired here, not started. DispatcherTimer ticks run
                // on the UI thread.
                _serverStatusRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = ServerStatusRefreshInterval
                };
                _serverStatusRefreshTimer.Tick += ServerStatusRefreshTimer_Tick;

                // Unsubscribed again in OnClosed.
                LangInfo.LanguageChanged += OnLanguageChangedGlobal;
                HomeButton.Style = (Style)FindResource("TabButtonActive");
                RefreshAllBindings();
                ApplyHomeNews(null);
                ApplyServerStatus(_cachedServerStatus);
            }
            catch (Exception ex)
            {
                ShowLauncherError(T("Критическая ошибка при инициализации:\n",
                    "Critical initialization error:\n",
                    "เกิดข้อผิดพลาดร้ายแรงระหว่างเริ่มต้น:\n") + ex.Message + "\n\nStack trace:\n" + ex.StackTrace,
                    T("Критическая ошибка", "Fatal Error", "ข้อผิดพลาดร้ายแรง"));
                throw;
            }
        }

        /// <summary>
        /// The tray icon starts hidden. If extracting the executable's icon fails, the error is
        /// ignored and the icon is left without an image. A double-click restores the window.
        /// </summary>
        private void InitializeTrayIcon()
        {
            _trayMenu = new WinFormsContextMenuStrip();
            _trayIcon = new WinFormsNotifyIcon
            {
                Text = "RaldaRa Launcher",
                ContextMenuStrip = _trayMenu,
                Visible = false
            };

            try { _trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location); }
            catch { }

            _trayIcon.DoubleClick += (s, e) => RestoreFromTray();
            UpdateTrayMenu();
        }

        /// <summary>
        /// Removes and recreates all items so the labels come from T in the current language. Exit
        /// hides the tray icon before shutting down so it does not stay in the notification area.
        /// </summary>
        private void UpdateTrayMenu()
        {
            if (_trayMenu == null) return;
            _trayMenu.Items.Clear();

            _trayMenu.Items.Add(new WinFormsToolStripMenuItem(
                T("Показать", "Show", "แสดง"), null, (s, e) => RestoreFromTray()));

            _trayMenu.Items.Add(new WinFormsToolStripSeparator());
            _trayMenu.Items.Add(new WinFormsToolStripMenuItem(
                T("Выход", "Exit", "ออก"), null, (s, e) => { _trayIcon.Visible = false; ShutdownLauncher(); }));
        }

        /// <summary>
        /// Guarded by _isClosingRequested, so repeated calls after the first return at once. Both
        /// token sources are cancelled before the running tasks are awaited, so those tasks can
        /// stop early. Awaited failures, cancellation included, are swallowed, and one failing
        /// await skips the awaits after it. Settings are saved on a best-effort basis. Only then is
        /// _allowClose set, so the Close call below passes OnClosing.
        /// </summary>
        private async void ShutdownLauncher()
        {
            if (_isClosingRequested)
                return;

            _isClosingRequested = true;
            StopClientUpdateChecks();
            IsUpdateCompleted = false;
            IsPaused = false;
            _lifetimeCts.Cancel();
            _cts?.Cancel();

            try
            {
                if (_initializationTask != null)
                    await _initializationTask;
                if (_activeOperation != null)
                    await _activeOperation;
                if (_clientUpdateCheckTask != null)
                    await _clientUpdateCheckTask;
            }
            catch (Exception)
            {
            }

            try { Settings.Default.Save(); } catch { }

            _allowClose = true;
            Close();
        }

        private void ShutdownForSelfUpdate()
        {
            ShutdownLauncher();
        }

        /// <summary>
        /// Only sets the window state, and does not show the tray icon.
        /// </summary>
        private void MinimizeToTray()
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Dispatcher.Invoke lets this be called from any thread. The tray icon is hidden once the
        /// window is visible again.
        /// </summary>
        private void RestoreFromTray()
        {
            Dispatcher.Invoke(() =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
                if (_trayIcon != null) _trayIcon.Visible = false;
            });
        }

        /// <summary>
        /// Stops the refresh timer and detaches its handler, disposes the tray objects, token
        /// sources and pause gate, and unsubscribes from language changes. When closing goes
        /// through ShutdownLauncher, the awaited tasks have already finished by this point.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopClientUpdateChecks();
            if (_serverStatusRefreshTimer != null)
            {
                _serverStatusRefreshTimer.Stop();
                _serverStatusRefreshTimer.Tick -= ServerStatusRefreshTimer_Tick;
            }
            _trayIcon?.Dispose();
            _trayMenu?.Dispose();
            LangInfo.LanguageChanged -= OnLanguageChangedGlobal;
            _cts?.Dispose();
            _lifetimeCts.Dispose();
            _pauseGate.Dispose();
            base.OnClosed(e);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The first close request is cancelled and turned into ShutdownLauncher, which calls
            // Close again once _allowClose is true.
            if (!_allowClose) { e.Cancel = true; ShutdownLauncher(); }
        }

        /// <summary>
        /// The event may be raised off the UI thread, so all refreshing is marshalled through the
        /// dispatcher. Bound texts, the tray menu labels, news and server status are all
        /// re-rendered in the new language.
        /// </summary>
        private void OnLanguageChangedGlobal()
        {
            Dispatcher.Invoke(() =>
            {
                OnPropertyChanged("Info");
                OnPropertyChanged("InfoText");
                OnPropertyChanged("DownloadInfo");
                OnPropertyChanged("DownloadInfoText");
                OnPropertyChanged("VersionText");
                UpdateUITexts();
                ApplyHomeNews(null);
                LoadNewsAsync(true);
                ApplyServerStatus(_cachedServerStatus);
            });
        }
        #endregion

        #region Получение UpdateConfig

        /// <summary>
        /// Cancellation is checked before each candidate and rethrown from the download. The
        /// endpoint that succeeds is recorded in _updateUrl. When all fail, the last error becomes
        /// the inner exception of the IOException, and that inner exception is null if no candidate
        /// was tried.
        /// </summary>
        private DataContractModels.UpdateConfig GetUpdateConfig(CancellationToken token)
        {
            Exception lastError = null;

            foreach (string candidateUpdaterUrl in GetUpdateConfigCandidateUrls())
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var config = DownloadUtils.GetUpdateConfig(candidateUpdaterUrl, token);
                    _updateUrl = candidateUpdaterUrl;
                    return config;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            throw new IOException("Unable to load UpdateConfig.xml from the HTTPS endpoints.", lastError);
        }

        private static IEnumerable<string> GetUpdateConfigCandidateUrls()
        {
            return DistinctUrls(
                PublicUpdaterUrl,
                "https://patch.launcher.example/client/updater/");
        }

        private static IEnumerable<string> DistinctUrls(params string[] urls)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string url in urls)
            {
                if (string.IsNullOrWhiteSpace(url))
                    continue;

                string normalized = EnsureTrailingSlash(url.Trim());
                if (seen.Add(normalized))
                    yield return normalized;
            }
        }

        /// <summary>
        /// Null or blank input is returned unchanged, not turned into "/".
        /// </summary>
        private static string EnsureTrailingSlash(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }

        private static bool StartsWithUrl(string url, string prefix)
        {
            return !string.IsNullOrWhiteSpace(url)
                && !string.IsNullOrWhiteSpace(prefix)
                && EnsureTrailingSlash(url).StartsWith(EnsureTrailingSlash(prefix), StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        /// <summary>
        /// The window is fitted to the screen first. The opening storyboard plays only when the
        /// system has client area animations turned on.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FitWindowToWorkingArea();

            if (!SystemParameters.ClientAreaAnimation)
                return;
            if (FindResource("OpenAnimation") is Storyboard openAnimation)
                openAnimation.Begin(this);
        }

        /// <summary>
        /// Scale is min(1, width/1280, height/720). For example, a 1024x700 work area gives 0.8, so
        /// the window becomes 1024x576. The minimum sizes are first lowered to fit the work area,
        /// so Math.Max cannot push the window past it. At scale 1 the XAML size is kept.
        /// </summary>
        private void FitWindowToWorkingArea()
        {
            Rect workArea = SystemParameters.WorkArea;
            MinWidth = Math.Min(MinWidth, workArea.Width);
            MinHeight = Math.Min(MinHeight, workArea.Height);

            double scale = Math.Min(1.0, Math.Min(workArea.Width / 1280.0, workArea.Height / 720.0));
            if (scale >= 1.0)
                return;

            Width = Math.Max(MinWidth, Math.Floor(1280.0 * scale));
            Height = Math.Max(MinHeight, Math.Floor(720.0 * scale));
        }

        /// <summary>
        /// Best effort, and all errors are swallowed. The launcher's current folder is recorded as
        /// the self-updater install folder only when it is not already the configured game folder,
        /// it holds RaldaRa.SelfUpdater.exe, and no existing persisted install folder still
        /// contains that file.
        /// </summary>
        private void PersistInitialLauncherDirectoryIfNeeded()
        {
            try
            {
                string currentDirectory = Path.GetDirectoryName(GetCurrentLauncherPath());
                string configuredDirectory = GetConfiguredGameDirectory();
                if (!string.IsNullOrWhiteSpace(configuredDirectory) && PathsEqual(currentDirectory, configuredDirectory))
                    return;

                string installedSelfUpdater = Path.Combine(currentDirectory, "RaldaRa.SelfUpdater.exe");
                if (!File.Exists(installedSelfUpdater))
                    return;

                string configuredInstall = LauncherSelfUpdateService.GetPersistedInstallDirectory();
                if (!string.IsNullOrWhiteSpace(configuredInstall)
                    && Directory.Exists(configuredInstall)
                    && File.Exists(Path.Combine(configuredInstall, "RaldaRa.SelfUpdater.exe")))
                    return;

                LauncherSelfUpdateService.SavePersistedInstallDirectory(currentDirectory);
                LauncherSelfUpdateService.EnsureInstalledSelfUpdater(currentDirectory);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when this instance is leaving, through a redirect to the game-root copy or
        /// a shutdown. Returns false when it already runs from the game folder and start-up should
        /// go on. A configured folder is checked again by saving it. Without one, a first-launch
        /// note is shown and the picker opens. Cancelling the picker shuts the launcher down.
        /// </summary>
        private bool EnsureGameInstallDirectory()
        {
            if (_isStartupRedirecting)
                return true;

            string configuredDirectory = GetConfiguredGameDirectory();
            // SaveGameDirectory shows its own error on failure. The loop below then falls back to
            // the picker.
            bool savedConfigured = !string.IsNullOrWhiteSpace(configuredDirectory) && SaveGameDirectory(configuredDirectory);
            if (string.IsNullOrWhiteSpace(configuredDirectory))
                ShowLauncherInfo(T(
                        "Выберите место для клиента. Лаунчер заранее предлагает отдельную папку RaldaRa и установит туда файлы игры.",
                        "Choose where to install the client. The launcher already suggests a dedicated RaldaRa folder for the game files.",
                        "เลือกตำแหน่งติดตั้งไคลเอนต์ ลอนเชอร์จะแนะนำโฟลเดอร์ RaldaRa แยกไว้สำหรับไฟล์เกมโดยอัตโนมัติ"),
                    T("Первый запуск", "First launch", "เริ่มครั้งแรก"));

            while (!_isClosingRequested)
            {
                if (!savedConfigured && !ChooseAndSaveGameDirectory())
                {
                    ShutdownLauncher();
                    return true;
                }

                try
                {
                    // SavePath now holds the normalized folder set by SaveGameDirectory.
                    return RedirectToGameRootLauncherIfNeeded(SavePath);
                }
                catch (Exception ex)
                {
                    ShowGameDirectoryError(SavePath, ex);
                    // Forces the picker on the next pass, so the user can choose a folder that
                    // works.
                    savedConfigured = false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled. The starting folder comes
        /// from GetFolderBrowserInitialDirectory.
        /// </summary>
        private string PromptGameDirectory(string selectedPath)
        {
            using (WinFormsFolderBrowserDialog dialog = new WinFormsFolderBrowserDialog())
            {
                dialog.Description = T("Выберите папку установки файлов игры RaldaRa",
                    "Choose the RaldaRa game files folder",
                    "เลือกโฟลเดอร์ติดตั้งไฟล์เกม RaldaRa");
                dialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
                dialog.SelectedPath = GetFolderBrowserInitialDirectory(selectedPath);
                dialog.ShowNewFolderButton = true;
                return dialog.ShowDialog() == WinFormsDialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Keeps prompting until a folder saves. After a failed save the suggestion is cleared, so
        /// the next dialog starts from the profile-based default. An exception from the dialog
        /// itself is shown and ends with false.
        /// </summary>
        private bool ChooseAndSaveGameDirectory()
        {
            string suggestedDirectory = SavePath;
            while (!_isClosingRequested)
            {
                try
                {
                    string selected = PromptGameDirectory(suggestedDirectory);
                    if (string.IsNullOrWhiteSpace(selected))
                        return false;

                    if (SaveGameDirectory(selected))
                        return true;

                    suggestedDirectory = null;
                }
                catch (Exception ex)
                {
                    ShowGameDirectoryError(suggestedDirectory, ex);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// The folder line is left out when no folder is known. The exception message is always
        /// appended.
        /// </summary>
        private void ShowGameDirectoryError(string directory, Exception error)
        {
            ShowLauncherError(T("Не удалось использовать папку игры. Выберите другую папку, например D:\\Games\\RaldaRa.\n",
                    "Cannot use this game folder. Choose another folder, for example D:\\Games\\RaldaRa.\n",
                    "ไม่สามารถใช้โฟลเดอร์เกมนี้ได้ โปรดเลือกโฟลเดอร์อื่น เช่น D:\\Games\\RaldaRa\n")
                + (string.IsNullOrWhiteSpace(directory) ? string.Empty : directory + "\n")
                + error.Message,
                T("Папка игры недоступна", "Game folder unavailable", "ไม่สามารถเข้าถึงโฟลเดอร์เกม"));
        }

        /// <summary>
        /// Refused while an operation runs. The folder is prepared and checked to be separate from
        /// the essence folder, then written to both the settings and the persisted store.
        /// IsUpdateCompleted is reset only when the folder actually changes. SavePath is assigned
        /// last, so any failure leaves it as it was and the error is shown.
        /// </summary>
        private bool SaveGameDirectory(string directory)
        {
            if (IsBusy)
            {
                ShowLauncherInfo(T("Дождитесь завершения текущей проверки или загрузки перед сменой папки игры.",
                        "Wait for the current check or download to finish before changing the game folder.",
                        "โปรดรอให้การตรวจสอบหรือดาวน์โหลดปัจจุบันเสร็จสิ้นก่อนเปลี่ยนโฟลเดอร์เกม"),
                    T("Папка игры занята", "Game folder is in use", "กำลังใช้โฟลเดอร์เกม"));
                return false;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(directory))
                    return false;

                string normalized = PrepareGameDirectory(directory);
                EnsureSeparateClientFolders(normalized, _essenceSavePath);
                Updater.Properties.Settings.Default.SavePath = normalized;
                Updater.Properties.Settings.Default.Save();
                WritePersistedGameDirectory(normalized);
                if (!PathsEqual(SavePath, normalized))
                    IsUpdateCompleted = false;
                SavePath = normalized;
                return true;
            }
            catch (Exception ex)
            {
                ShowGameDirectoryError(directory, ex);
                return false;
            }
        }

        /// <summary>
        /// Expands environment variables, makes the path absolute and passes it to
        /// SafeFileSystem.EnsureNoReparsePoints before anything else.
        /// </summary>
        private static string PrepareGameDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("No game folder selected.");

            string fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(directory.Trim()));
            SafeFileSystem.EnsureNoReparsePoints(fullPath);
            // An unsafe choice is not rejected outright. An RaldaRa child folder is tried instead,
            // so picking D:\ becomes D:\RaldaRa. The error is thrown only when that child is
            // unsafe as well.
            if (IsUnsafeGameDirectory(fullPath))
            {
                string safeDirectory = GetSafeChildGameDirectory(fullPath);
                if (string.IsNullOrWhiteSpace(safeDirectory))
                    throw new InvalidDataException(
                        "Windows, Program Files and linked folders cannot be used for game files.");

                fullPath = safeDirectory;
            }

            Directory.CreateDirectory(fullPath);
            // Checked again after creation, because the folder may not have existed when it was
            // first checked.
            SafeFileSystem.EnsureNoReparsePoints(fullPath);
            // Write probe. A uniquely named file opened with CreateNew and DeleteOnClose shows
            // that files can be created here and is removed when the stream closes. A folder
            // without write access throws at this point.
            using (FileStream marker = new FileStream(
                Path.Combine(fullPath, ".sg-write-" + Guid.NewGuid().ToString("N") + ".tmp"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
                marker.WriteByte(0);
                marker.Flush();
            }
            return fullPath;
        }

        /// <summary>
        /// Walks up from the suggested folder to its first existing ancestor. For example, a
        /// missing D:\Games\RaldaRa with an existing D:\Games gives D:\Games. The listed exception
        /// types give an empty string, and so does a chain with no existing folder, which leaves
        /// the dialog at its default.
        /// </summary>
        private static string GetFolderBrowserInitialDirectory(string selectedPath)
        {
            try
            {
                string suggestedDirectory = GetSuggestedGameDirectory(selectedPath);

                for (string path = suggestedDirectory;
                     !string.IsNullOrWhiteSpace(path);
                     path = Path.GetDirectoryName(path))
                {
                    if (!Directory.Exists(path))
                        continue;

                    SafeFileSystem.EnsureNoReparsePoints(path);
                    return path;
                }
            }
            catch (Exception ex) when (ex is IOException
                                       || ex is InvalidDataException
                                       || ex is UnauthorizedAccessException
                                       || ex is ArgumentException
                                       || ex is System.Security.SecurityException)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Falls back to &lt;profile&gt;\RaldaRa when the given path is blank, unsafe or invalid.
        /// </summary>
        private static string GetSuggestedGameDirectory(string selectedPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(selectedPath))
                {
                    // Expanded and resolved in the same way as PrepareGameDirectory, so the
                    // suggestion matches what would be saved.
                    string selectedFullPath = Path.GetFullPath(
                        Environment.ExpandEnvironmentVariables(selectedPath.Trim()));
                    if (!IsUnsafeGameDirectory(selectedFullPath))
                        return selectedFullPath;

                    string childDirectory = GetSafeChildGameDirectory(selectedFullPath);
                    if (!string.IsNullOrWhiteSpace(childDirectory))
                        return childDirectory;
                }
            }
            catch
            {
            }

            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(userProfile))
                return Path.Combine(userProfile, DefaultGameDirectoryName);

            return string.Empty;
        }

        /// <summary>
        /// Returns parent\DefaultGameDirectoryName, or null when that child is itself unsafe or the
        /// parent path is invalid.
        /// </summary>
        private static string GetSafeChildGameDirectory(string parentDirectory)
        {
            try
            {
                string parent = Path.GetFullPath(parentDirectory);
                string child = Path.Combine(parent, DefaultGameDirectoryName);
                return IsUnsafeGameDirectory(child) ? null : child;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unsafe means a drive root, anything at or under the Windows or Program Files folders, or
        /// exactly the user profile, Desktop, Documents or Downloads folder. Subfolders of those
        /// four are allowed, so Desktop is rejected but Desktop\RaldaRa is not. Any exception
        /// counts as unsafe.
        /// </summary>
        private static bool IsUnsafeGameDirectory(string fullPath)
        {
            try
            {
                SafeFileSystem.EnsureNoReparsePoints(fullPath);
                // Trailing separators are trimmed on both sides. For example, "C:\" becomes "C:",
                // the same as its trimmed root, which marks it unsafe.
                string normalized = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string root = Path.GetPathRoot(normalized)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase))
                    return true;

                string[] blockedRoots = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                }.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();

                if (blockedRoots.Any(blocked => IsSameOrChildPath(normalized, blocked)))
                    return true;

                string[] exactBlockedFolders = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
                }.Where(p => !string.IsNullOrWhiteSpace(p))
                 .Select(p => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                 .ToArray();

                return exactBlockedFolders.Any(blocked => string.Equals(normalized, blocked, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The separator is added to the root before the prefix test, so "C:\Program Files Extra"
        /// is not taken as inside "C:\Program Files". candidatePath must already be absolute and
        /// have no trailing separator.
        /// </summary>
        private static bool IsSameOrChildPath(string candidatePath, string blockedRoot)
        {
            string normalizedRoot = Path.GetFullPath(blockedRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(candidatePath, normalizedRoot, StringComparison.OrdinalIgnoreCase)
                   || candidatePath.StartsWith(normalizedRoot + Path.DirectorySeparatorChar,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the launcher into the game folder. If this process already is that copy, it
        /// returns false. Otherwise it starts the copy with the game folder argument, quoted, and
        /// shuts this instance down. The process handle is disposed at once, without waiting.
        /// </summary>
        private bool RedirectToGameRootLauncherIfNeeded(string gameDirectory)
        {
            string copiedLauncherPath = CopyLauncherToGameRoot(gameDirectory);
            string currentLauncherPath = GetCurrentLauncherPath();
            if (PathsEqual(currentLauncherPath, copiedLauncherPath))
                return false;

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = copiedLauncherPath,
                WorkingDirectory = gameDirectory,
                Arguments = GameDirectoryArgument + " " + QuoteArgument(gameDirectory),
                UseShellExecute = false
            };

            using (Process p = Process.Start(startInfo))
            {
                if (p == null)
                    throw new IOException("Could not start the launcher in the game folder.");
            }

            // Set only after the copy has started. From then on EnsureGameInstallDirectory returns
            // true immediately for this instance.
            _isStartupRedirecting = true;
            ShutdownLauncher();
            return true;
        }

        /// <summary>
        /// The target always has the fixed name RaldaRa.exe. Any SelfUpdater files and any
        /// RaldaRa.exe.config in the game folder are deleted each time, and existing shortcuts are
        /// pointed at the copy.
        /// </summary>
        private string CopyLauncherToGameRoot(string gameDirectory)
        {
            Directory.CreateDirectory(gameDirectory);
            string sourcePath = GetCurrentLauncherPath();
            string targetPath = Path.Combine(gameDirectory, "RaldaRa.exe");

            // The copy may be skipped, but the target path is returned either way, so the redirect
            // still compares against it.
            TryCopyFileIfDifferent(sourcePath, targetPath);
            DeleteSelfUpdaterFromGameRoot(gameDirectory);
            DeleteFileIfExists(targetPath + ".config");
            UpdateExistingLauncherShortcuts(targetPath, gameDirectory);

            return targetPath;
        }

        private void DeleteSelfUpdaterFromGameRoot(string gameDirectory)
        {
            DeleteFileIfExists(Path.Combine(gameDirectory, "RaldaRa.SelfUpdater.exe"));
            DeleteFileIfExists(Path.Combine(gameDirectory, "RaldaRa.SelfUpdater.exe.config"));
        }

        private bool TryCopyFileIfDifferent(string sourcePath, string targetPath)
        {
            if (PathsEqual(sourcePath, targetPath))
                return false;

            SafeFileSystem.EnsureNoReparsePoints(targetPath);
            if (File.Exists(targetPath))
            {
                Version sourceVersion;
                // TryParse leaves the value null when FileVersion is missing or not a version
                // string.
                Version.TryParse(FileVersionInfo.GetVersionInfo(sourcePath).FileVersion, out sourceVersion);
                Version targetVersion;
                Version.TryParse(FileVersionInfo.GetVersionInfo(targetPath).FileVersion, out targetVersion);

                if (sourceVersion != null && targetVersion != null && targetVersion > sourceVersion)
                    return false;
                if (GetSha256(sourcePath) == GetSha256(targetPath))
                    return false;
            }

            // The file is copied to a uniquely named temporary file beside the target and its hash
            // is checked before it is committed. A partial or corrupt copy therefore never takes
            // the place of a working RaldaRa.exe.
            string temporaryPath = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(sourcePath, temporaryPath, false);
                if (GetSha256(sourcePath) != GetSha256(temporaryPath))
                    throw new IOException("Launcher copy verification failed.");
                // Committed with CancellationToken.None, so shutdown cannot interrupt the swap.
                SafeFileSystem.CommitFile(temporaryPath, targetPath, CancellationToken.None);
                return true;
            }
            finally
            {
                // Runs after success and failure alike, so a temporary file left by a failed copy
                // or check is removed.
                SafeFileSystem.DeleteOwnedFile(temporaryPath);
            }
        }
    }
}
