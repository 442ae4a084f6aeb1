/*
 * Handles launcher startup, switching between the live and Essence servers, tab navigation and the
 * home news cards. On first render, startup runs self-update cleanup and the config download on
 * background threads. It can then stop for a launcher self-update or an install-directory prompt.
 * Otherwise it enables news, status polling and client update checks. The server buttons flip
 * `_isEssenceSelected` and repaint the hero and info panels, reading the live status from
 * `ServerStatus1` and `ServerPlayers1`. The game directory comes from the command line, the saved
 * settings or a UTF-8 state file. Feed items fill up to three fixed news slots, each with an
 * optional image.
 */
using K4os.Hash.xxHash;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.UtilsClasses;

namespace Updater
{
    /// <summary>
    /// Главное окно приложения 
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the file's SHA-256 as hex byte pairs joined by hyphens, the way
        /// BitConverter.ToString formats them ("0A-1B-..."). The whole file is read, and open or
        /// read errors reach the caller.
        /// </summary>
        private static string GetSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Best-effort delete. Clearing the attributes first lets a read-only file be removed. Any
        /// exception, such as a locked file or denied access, is swallowed, so callers cannot tell
        /// whether the file is gone.
        /// </summary>
        private void DeleteFileIfExists(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Repoints only shortcuts that already exist and never creates new ones. It searches the
        /// per-user and all-users desktop and Start menu program folders.
        /// </summary>
        private void UpdateExistingLauncherShortcuts(string launcherPath, string workingDirectory)
        {
            string[] shortcutNames = {
                "RaldaRa.lnk",
                Path.GetFileNameWithoutExtension("RaldaRa.exe") + ".lnk"
            };

            // Blank paths, which GetFolderPath returns when a special folder is unavailable, are
            // dropped. The case-insensitive Distinct keeps one folder from being processed twice
            // when two special folders resolve to the same path.
            foreach (var folder in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
            }.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (string shortcutName in shortcutNames)
                {
                    string shortcutPath = Path.Combine(folder, shortcutName);
                    // A shortcut name missing from this folder is skipped rather than created.
                    if (!File.Exists(shortcutPath))
                        continue;

                    UpdateShortcut(shortcutPath, launcherPath, workingDirectory);
                }
            }
        }

        /// <summary>
        /// Drives the WScript.Shell COM object through late binding, so no interop assembly is
        /// referenced. CreateShortcut opens the .lnk at that path, the properties below are
        /// overwritten, and Save writes it back. Any COM failure is swallowed and leaves the
        /// shortcut unchanged.
        /// </summary>
        private void UpdateShortcut(string shortcutPath, string targetPath, string workingDirectory)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                // When the ProgID is not registered on the machine, the method quietly does
                // nothing.
                if (shellType == null)
                    return;

                object shell = Activator.CreateInstance(shellType);
                object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
                Type linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { targetPath });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workingDirectory });
                // The shortcut hands the game directory back through GameDirectoryArgument, which
                // GetConfiguredGameDirectory reads first on the next start. Quoting keeps a path
                // with spaces as one argument.
                linkType.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { GameDirectoryArgument + " " + QuoteArgument(workingDirectory) });
                // Uses the launcher executable itself as the icon source.
                linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { targetPath });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch { }
        }

        /// <summary>
        /// Resolves the running entry assembly's location to an absolute path.
        /// </summary>
        private string GetCurrentLauncherPath()
        {
            return Path.GetFullPath(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Matches the key case-insensitively and returns the argument after it. Index 0 is skipped
        /// because it holds the program path. A key in last position has no value, so it does not
        /// match, and null is returned when nothing matches. For example, args [exe, key,
        /// "D:\Game"] yield "D:\Game".
        /// </summary>
        private string GetCommandLineValue(string key)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                if (string.Equals(args[i], key, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    return args[i + 1];
            }

            return null;
        }

        /// <summary>
        /// Checks sources in priority order: the command-line value, then the saved SavePath
        /// setting, then the state file. A whitespace-only value counts as missing and falls
        /// through to the next source.
        /// </summary>
        private string GetConfiguredGameDirectory()
        {
            string commandLineDirectory = GetCommandLineValue(GameDirectoryArgument);
            if (!string.IsNullOrWhiteSpace(commandLineDirectory))
                return commandLineDirectory;

            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.SavePath))
                return Properties.Settings.Default.SavePath;

            string persistedDirectory = ReadPersistedGameDirectory();
            if (!string.IsNullOrWhiteSpace(persistedDirectory))
                return persistedDirectory;

            return GetCommandLineValue(GameDirectoryArgument);
        }

        /// <summary>
        /// Reads the file written by WritePersistedGameDirectory and trims surrounding whitespace
        /// and newlines. It returns null when the file is absent or any read error occurs. An empty
        /// file yields an empty string, which the caller treats as missing.
        /// </summary>
        private string ReadPersistedGameDirectory()
        {
            try
            {
                string statePath = GetLauncherStatePath();
                return File.Exists(statePath) ? File.ReadAllText(statePath, Encoding.UTF8).Trim() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the state folder when needed and overwrites the file, storing null as an empty
        /// file. Unlike the reader, this method lets IO errors propagate.
        /// </summary>
        private void WritePersistedGameDirectory(string directory)
        {
            string statePath = GetLauncherStatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            File.WriteAllText(statePath, directory ?? string.Empty, Encoding.UTF8);
        }

        /// <summary>
        /// The state file lives under the current user's local application data folder, inside
        /// LauncherStateDirectoryName.
        /// </summary>
        private string GetLauncherStatePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LauncherStateDirectoryName, LauncherStateFileName);
        }

        /// <summary>
        /// Resolves both paths to absolute form, strips trailing separators and compares them
        /// case-insensitively, as Windows paths behave. "C:\Game\" and "c:\game" compare equal. A
        /// blank input is never equal to anything, not even another blank. Relative paths resolve
        /// against the current directory.
        /// </summary>
        private bool PathsEqual(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
                return false;

            return string.Equals(
                Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        private string QuoteArgument(string value)
        {
            // Embedded double quotes are escaped, and trailing backslashes are doubled so that the
            // last one does not escape the closing quote. Null becomes an empty quoted argument.
            string escaped = (value ?? string.Empty).Replace("\"", "\\\"");
            // Trace for C:\Games\ : one trailing backslash is counted and doubled, giving
            // "C:\Games\\". A command-line parser then reads the path back with a single trailing
            // backslash.
            return "\"" + escaped + new string('\\', escaped.Length - escaped.TrimEnd('\\').Length) + "\"";
        }

        /// <summary>
        /// ContentRendered can fire more than once; storing the task in `_initializationTask` makes
        /// initialization start only once. InitializeLauncherAsync handles cancellation and other
        /// exceptions itself.
        /// </summary>
        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            if (_initializationTask != null)
                return;

            _initializationTask = InitializeLauncherAsync();
            await _initializationTask;
        }

        /// <summary>
        /// The startup sequence, whose order matters. Each stage reads state set by the stage
        /// before it, and the lifetime token is checked between stages so closing the window stops
        /// startup quietly through OperationCanceledException.
        /// </summary>
        private async Task InitializeLauncherAsync()
        {
            try
            {
                PersistInitialLauncherDirectoryIfNeeded();
                IsBusy = true;
                Info = _initText;

                string launcherPath = Assembly.GetEntryAssembly().Location;
                string launcherDirectory = Path.GetDirectoryName(launcherPath);
                // Cleanup after an earlier launcher self-update runs off the UI thread. It gets
                // the command-line arguments and the lifetime token, so closing the window can
                // cancel it.
                await Task.Run(() =>
                {
                    LauncherSelfUpdateService.CleanupAfterLauncherStart(
                        launcherDirectory,
                        Environment.GetCommandLineArgs(),
                        _lifetimeCts.Token);
                });

                // The config is fetched on a thread-pool thread. Every later step reads
                // `_updateConfig`, so they must stay after this line. The token check stops
                // startup if closing began during the download.
                _updateConfig = await Task.Run(() => GetUpdateConfig(_lifetimeCts.Token));
                _lifetimeCts.Token.ThrowIfCancellationRequested();
                // Falls back to a fixed title when the config supplies none.
                Title = string.IsNullOrWhiteSpace(_updateConfig.UpdaterTitle)
                    ? "RaldaRa Launcher"
                    : _updateConfig.UpdaterTitle;
                IsBusy = false;

                // When a launcher self-update starts, initialization ends here, and news, status
                // polling and client checks never begin.
                if (await TryStartLauncherSelfUpdateAsync())
                    return;

                _lifetimeCts.Token.ThrowIfCancellationRequested();

                LoadEssenceState();
                // A true result ends initialization before news and status load. In that case
                // `_isInitialized` is not set here.
                if (EnsureGameInstallDirectory())
                    return;

                // Neither load is awaited, so both proceed while initialization continues.
                LoadNewsAsync(true);
                DiscordButton.IsEnabled = !string.IsNullOrWhiteSpace(_updateConfig.DiscordLink);

                LoadServerStatusAsync(false);
                // The null-conditional call skips polling when no timer exists.
                _serverStatusRefreshTimer?.Start();

                _lifetimeCts.Token.ThrowIfCancellationRequested();
                // Set only after every earlier stage has succeeded; CanStartOperation refuses
                // operations until then.
                _isInitialized = true;
                IsBusy = false;
                InitializeClientUpdateChecks();
                await RequestClientUpdateCheck(true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Other failures clear the busy state and show the error text. The dialog is
                // skipped once closing was requested, so shutdown does not raise an error box.
                IsBusy = false;
                Info = _updateError;
                if (!_isClosingRequested)
                    ShowLauncherError(T("Не удалось запустить обновление. Подробности:\n", "Could not initialize updates. Details:\n", "เริ่มการอัปเดตไม่สำเร็จ รายละเอียด:\n") + ex.Message, null);
            }
        }

        /// <summary>
        /// Gate for user-started operations. It returns false before initialization finishes, while
        /// busy or while closing. In maintenance mode it also resets IsUpdateCompleted and shows
        /// the maintenance notice, so the refusal is visible. `_updateConfig` is read only after
        /// `_isInitialized` passes.
        /// </summary>
        private bool CanStartOperation()
        {
            if (!_isInitialized || IsBusy || _isClosingRequested)
                return false;

            if (_updateConfig.IsUnderMaintenance)
            {
                IsUpdateCompleted = false;
                ShowLauncherInfo(_maintenanceStr.GetLocStr, null);
                return false;
            }

            return true;
        }

        private void LiveServerButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while busy. The cached live status is reapplied because the Essence view
            // overwrote the hero status fields. OnActiveClientChanged runs only when the selection
            // actually changed. The pending client-update prompt is queued at Background priority
            // so it runs after this click's UI updates.
            if (IsBusy) return;
            bool wasEssenceSelected = _isEssenceSelected;
            _isEssenceSelected = false;
            ApplySelectedServerUi();
            ApplyServerStatus(_cachedServerStatus);
            if (wasEssenceSelected) OnActiveClientChanged();
            Dispatcher.BeginInvoke(new Action(TryShowPendingClientUpdate), DispatcherPriority.Background);
        }

        private void EssenceServerButton_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors the live handler but applies no server status, since the Essence view shows
            // its own state label.
            if (IsBusy) return;
            bool wasEssenceSelected = _isEssenceSelected;
            _isEssenceSelected = true;
            ApplySelectedServerUi();
            if (!wasEssenceSelected) OnActiveClientChanged();
        }

        /// <summary>
        /// Repaints the server buttons, hero area and info panel for the current
        /// `_isEssenceSelected`. It returns early when called before the XAML elements exist.
        /// Brushes are parsed from hex strings on every call.
        /// </summary>
        private void ApplySelectedServerUi()
        {
            if (HeroTitleText == null || StartButton == null) return;

            var brushes = new BrushConverter();
            var transparent = Brushes.Transparent;
            var activeBackground = (Brush)brushes.ConvertFromString("#282522");
            var activeBorder = (Brush)brushes.ConvertFromString("#E88B35");
            var essenceBrush = (Brush)brushes.ConvertFromString(EssenceAccentColor);

            if (_isEssenceSelected)
            {
                EssenceHeroImage.Visibility = Visibility.Visible;
                EssenceHeroTint.Visibility = Visibility.Visible;
                LiveServerButton.Background = transparent;
                LiveServerButton.BorderBrush = transparent;
                EssenceServerButton.Background = (Brush)brushes.ConvertFromString("#1C2328");
                EssenceServerButton.BorderBrush = essenceBrush;
                HeroServerTagBorder.Visibility = Visibility.Visible;
                HeroServerTagText.Text = "SG ESSENCE";
                HeroServerTagText.Foreground = essenceBrush;
                HeroServerTagBorder.BorderBrush = essenceBrush;
                HeroTitleText.Text = "RALDARA ESSENCE";
                HeroSubtitleText.Foreground = (Brush)brushes.ConvertFromString("#9CC8E6");
                HeroServerStateText.Foreground = essenceBrush;
                HeroStatusDot.Fill = essenceBrush;
                HeroServerStateSeparator.Visibility = Visibility.Collapsed;
                HeroServerPlayersText.Visibility = Visibility.Collapsed;
                HomeFeaturesTitle.Text = "SG ESSENCE";
                HomeFeaturesPanel.Visibility = Visibility.Collapsed;
                FeatureMoreButton.Visibility = Visibility.Collapsed;
                EssenceInfoPanel.Visibility = Visibility.Visible;
                EssenceInfoTitleText.Text = "RALDARA ESSENCE";
                EssenceInfoLine1.Text = T(
                    "Второй сервер RaldaRa — Lineage II Essence со своим клиентом.",
                    "The second RaldaRa server: Lineage II Essence with its own client.",
                    "เซิร์ฟเวอร์ที่สองของ RaldaRa: Lineage II Essence พร้อมไคลเอนต์ของตัวเอง");
                ApplyEssenceClientUi();
            }
            else
            {
                EssenceHeroImage.Visibility = Visibility.Collapsed;
                EssenceHeroTint.Visibility = Visibility.Collapsed;
                LiveServerButton.Background = activeBackground;
                LiveServerButton.BorderBrush = activeBorder;
                EssenceServerButton.Background = transparent;
                EssenceServerButton.BorderBrush = transparent;
                HeroServerTagBorder.Visibility = Visibility.Collapsed;
                HeroServerTagText.Text = "HIGH FIVE";
                HeroServerTagText.Foreground = (Brush)brushes.ConvertFromString("#E5B16B");
                HeroServerTagBorder.BorderBrush = (Brush)brushes.ConvertFromString("#795A47");
                HeroTitleText.Text = "RALDARA";
                HeroSubtitleText.Text = T("HIGH FIVE НА СОВРЕМЕННОМ КЛИЕНТЕ", "HIGH FIVE ON A MODERN CLIENT", "HIGH FIVE บนไคลเอนต์สมัยใหม่");
                HeroSubtitleText.Foreground = (Brush)brushes.ConvertFromString("#A9CFFF");
                HeroDescriptionText.Text = T("High Five на современном клиенте. Проверьте файлы и запустите игру.", "High Five on a modern client. Check the files and start the game.", "High Five บนไคลเอนต์สมัยใหม่ ตรวจสอบไฟล์แล้วเริ่มเกม");
                // The hero status copies the live server's status row when it exists. Otherwise it
                // shows an offline label, gray brush and a "0 / 10000" placeholder.
                HeroServerStateText.Text = ServerStatus1?.Text ?? T("ОФЛАЙН", "OFFLINE", "ออฟไลน์");
                HeroServerStateText.Foreground = ServerStatus1?.Foreground ?? Brushes.Gray;
                HeroStatusDot.Fill = HeroServerStateText.Foreground;
                HeroServerPlayersText.Text = ServerPlayers1?.Text ?? "0 / 10000";
                HeroServerStateSeparator.Visibility = Visibility.Visible;
                HeroServerPlayersText.Visibility = Visibility.Visible;
                HomeFeaturesTitle.Text = T("ОСОБЕННОСТИ СЕРВЕРА", "SERVER FEATURES", "จุดเด่นของเซิร์ฟเวอร์");
                HomeFeaturesPanel.Visibility = Visibility.Visible;
                FeatureMoreButton.Visibility = Visibility.Visible;
                EssenceInfoPanel.Visibility = Visibility.Collapsed;
                StartButtonText.Text = T("ЗАПУСТИТЬ", "START GAME", "เริ่มเกม");
                // ClearValue drops any locally set IsEnabled, so both controls go back to their
                // style or binding value.
                StartButton.ClearValue(IsEnabledProperty);
                FullCheck.ClearValue(IsEnabledProperty);
            }

            // Recomputes the start button text for both servers. The VersionText notification and
            // InvalidateRequerySuggested make bindings and command CanExecute checks re-evaluate
            // for the new selection.
            StartButtonText.Text = GetStartButtonText();
            ApplyServerInfoPanel();
            OnPropertyChanged(nameof(VersionText));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Fills the server info card. The Essence branch uses its fixed accent colour and
        /// GetEssenceStateLabel. The live branch takes its accent from the live status foreground,
        /// falling back to gray.
        /// </summary>
        private void ApplyServerInfoPanel()
        {
            if (ServerInfoPanel == null)
                return;
            var brushes = new BrushConverter();
            bool essence = _isEssenceSelected;
            Brush accentBrush;

            if (essence)
            {
                accentBrush = (Brush)brushes.ConvertFromString(EssenceAccentColor);
                ServerInfoAccentBar.Fill = accentBrush;
                ServerInfoEmblemBorder.Background = (Brush)brushes.ConvertFromString("#14212B");
                ServerInfoEmblemBorder.BorderBrush = (Brush)brushes.ConvertFromString("#3A5F78");
                ServerInfoNameText.Text = "SG ESSENCE";
                ServerInfoStatusText.Text = GetEssenceStateLabel();
                ServerChronicleValueText.Text = "ESSENCE";
                ServerClientValueText.Text = T("ОТДЕЛЬНЫЙ", "SEPARATE", "แยกต่างหาก");
                ServerAccountValueText.Text = T("ОБЩИЙ", "SHARED", "ใช้ร่วมกัน");
            }
            else
            {
                accentBrush = ServerStatus1?.Foreground ?? Brushes.Gray;
                ServerInfoAccentBar.Fill = (Brush)brushes.ConvertFromString("#E88B35");
                ServerInfoEmblemBorder.Background = (Brush)brushes.ConvertFromString("#171717");
                ServerInfoEmblemBorder.BorderBrush = (Brush)brushes.ConvertFromString("#3B3835");
                ServerInfoNameText.Text = "SG PVP";
                ServerInfoStatusText.Text = ServerStatus1?.Text ?? T("ОФФ", "OFF", "ออฟ");
                ServerChronicleValueText.Text = "HIGH FIVE";
                ServerTypeValueText.Text = "PVP";
                ServerPlayersValueText.Text = ServerPlayers1?.Text ?? string.Empty;
                ServerRatingValueText.Text = "18+";
            }

            ServerInfoEmblemPvp.Visibility = essence ? Visibility.Collapsed : Visibility.Visible;
            ServerInfoEmblemEssence.Visibility = essence ? Visibility.Visible : Visibility.Collapsed;
            ServerInfoStatusText.Foreground = accentBrush;
            ServerInfoStatusDot.Fill = accentBrush;
            ServerInfoStatusBadge.BorderBrush = accentBrush;
            // The badge background reuses the accent colour at alpha 0x1F (31 of 255, about 12%
            // opacity). A non-solid accent brush gets a transparent background instead.
            ServerInfoStatusBadge.Background = accentBrush is SolidColorBrush solidBrush
                ? new SolidColorBrush(Color.FromArgb(0x1F, solidBrush.Color.R, solidBrush.Color.G, solidBrush.Color.B))
                : Brushes.Transparent;

            // The players row shows only for the live server, and only while its status row is
            // visible and has text.
            bool showPlayers = !essence && ServerPlayers1 != null && ServerPlayers1.Visibility == Visibility.Visible
                && !string.IsNullOrWhiteSpace(ServerPlayers1.Text);
            ServerTypeRow.Visibility = essence ? Visibility.Collapsed : Visibility.Visible;
            ServerPlayersRow.Visibility = showPlayers ? Visibility.Visible : Visibility.Collapsed;
            ServerClientRow.Visibility = essence ? Visibility.Visible : Visibility.Collapsed;
            ServerAccountRow.Visibility = essence ? Visibility.Visible : Visibility.Collapsed;
            ServerRatingRow.Visibility = essence ? Visibility.Collapsed : Visibility.Visible;
            RegistrationButton.Visibility = essence ? Visibility.Collapsed : Visibility.Visible;
            // For Essence, the registration column and the gap collapse to zero width so the
            // remaining action button fills the row. The live server gets a star column and an
            // 8-pixel gap.
            ServerInfoRegistrationColumn.Width = essence ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            ServerInfoActionGapColumn.Width = new GridLength(essence ? 0 : 8);
        }

        private void MasterAccountButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the config's cabinet link, or a built-in address when the config has none.
            OpenExternalLink(_updateConfig.CabinetLink ?? "https://launcher.example/account");
        }

        private void AuthBackButton_Click(object sender, RoutedEventArgs e)
        {
            ShowHomeTab();
        }

        private void AuthSignInButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the password box before leaving, so a typed password does not stay in the
            // control. Sign-in happens on the external page.
            AuthPasswordBox.Clear();
            OpenExternalLink(_updateConfig.CabinetLink ?? "https://launcher.example/account");
        }

        private void AuthInput_Changed(object sender, RoutedEventArgs e)
        {
            ResetAuthValidation();
        }

        /// <summary>
        /// The null checks let this run before the named elements exist. ClearValue returns both
        /// borders to their style brush.
        /// </summary>
        private void ResetAuthValidation()
        {
            if (AuthValidationText != null)
            {
                AuthValidationText.Text = string.Empty;
                AuthValidationText.Visibility = Visibility.Collapsed;
            }
            AuthEmailSurface?.ClearValue(Border.BorderBrushProperty);
            AuthPasswordSurface?.ClearValue(Border.BorderBrushProperty);
        }

        /// <summary>
        /// Marks a field invalid by showing the message, giving the surface a red border and moving
        /// keyboard focus. AuthValidationText and surface must be non-null. ResetAuthValidation
        /// undoes this.
        /// </summary>
        private void ShowAuthValidation(string message, Border surface, IInputElement focusTarget)
        {
            AuthValidationText.Text = message;
            AuthValidationText.Visibility = Visibility.Visible;
            surface.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#FF6458");
            Keyboard.Focus(focusTarget);
        }

        private void AuthRecoveryButton_Click(object sender, RoutedEventArgs e)
        {
            // The recovery link also clears the password box first.
            AuthPasswordBox.Clear();
            OpenExternalLink("https://launcher.example/login");
        }

        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            ShowHomeTab();
        }

        private void NewsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowNewsTab();
        }

        /// <summary>
        /// HomeContent stays visible in all three tab methods, and the news and settings panels are
        /// toggled alongside it. Focus is queued at Input priority so it lands after the visibility
        /// and style changes take effect.
        /// </summary>
        private void ShowHomeTab()
        {
            HomeContent.Visibility = Visibility.Visible;
            AuthContent.Visibility = Visibility.Collapsed;
            NewsContent.Visibility = Visibility.Collapsed;
            SettingsContent.Visibility = Visibility.Collapsed;
            HomeButton.Style = (Style)FindResource("TabButtonActive");
            NewsButton.Style = (Style)FindResource("TabButton");
            SettingsButton.Style = (Style)FindResource("TabButton");
            Dispatcher.BeginInvoke(new Action(() =>
            {
                HomeButton.Focus();
            }), DispatcherPriority.Input);
        }

        private void ShowNewsTab()
        {
            HomeContent.Visibility = Visibility.Visible;
            AuthContent.Visibility = Visibility.Collapsed;
            NewsContent.Visibility = Visibility.Visible;
            SettingsContent.Visibility = Visibility.Collapsed;
            HomeButton.Style = (Style)FindResource("TabButton");
            NewsButton.Style = (Style)FindResource("TabButtonActive");
            SettingsButton.Style = (Style)FindResource("TabButton");
            var locale = NewsLangCode;
            // Reloads news only when no load is running and either nothing has loaded yet or the
            // loaded language differs from NewsLangCode.
            if (!_isNewsLoading && (_newsLoadedLang != locale || !_isNewsLoaded))
                LoadNewsAsync(false);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NewsBackButton.Focus();
            }), DispatcherPriority.Input);
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike home and news, settings cannot open while busy.
            if (IsBusy)
                return;

            ShowSettingsTab();
        }

        private void ShowSettingsTab()
        {
            HomeContent.Visibility = Visibility.Visible;
            AuthContent.Visibility = Visibility.Collapsed;
            NewsContent.Visibility = Visibility.Collapsed;
            SettingsContent.Visibility = Visibility.Visible;
            HomeButton.Style = (Style)FindResource("TabButton");
            NewsButton.Style = (Style)FindResource("TabButton");
            SettingsButton.Style = (Style)FindResource("TabButtonActive");
            // The language radios and path fields are re-synced from the current state each time
            // the tab opens.
            RadioRus.IsChecked = LangInfo.Lang == Languages.Rus;
            RadioEng.IsChecked = LangInfo.Lang == Languages.Eng;
            RadioThai.IsChecked = LangInfo.Lang == Languages.Thai;
            RefreshPathFields();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SettingsBackButton.Focus();
            }), DispatcherPriority.Input);
        }

        private void BrowsePath_Click(object sender, RoutedEventArgs e)
        {
            ChooseFolder();
        }

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Persists the user settings, including the SavePath read by
            // GetConfiguredGameDirectory.
            Properties.Settings.Default.Save();
            ShowLauncherInfo(T("Настройки сохранены!", "Settings saved!", "บันทึกการตั้งค่าแล้ว"), T("Настройки", "Settings", "ตั้งค่า"));
        }

        private void ApplyHomeNews(NewsFeed feed)
        {
            // Takes at most the first two non-null items. A null or empty feed shows a loading
            // placeholder in the first slot and clears the other two.
            var items = feed?.News?
                .Where(item => item != null)
                .Take(2)
                .ToList();

            if (items == null || items.Count == 0)
            {
                SetHomeNewsRow(0, T("НОВОСТИ", "NEWS", "ข่าว"), T("Загрузка новостей...", "Loading news...", "กำลังโหลดข่าว..."), string.Empty, string.Empty);
                ClearHomeNewsRow(1);
                ClearHomeNewsRow(2);
                return;
            }

            // Because of Take(2), slot 2 receives null here and is cleared.
            SetHomeNewsRow(0, items.Count > 0 ? items[0] : null);
            SetHomeNewsRow(1, items.Count > 1 ? items[1] : null);
            SetHomeNewsRow(2, items.Count > 2 ? items[2] : null);
        }

        private void ApplyHomeNewsError()
        {
            // Replaces all three slots with a single unavailable notice in the first card.
            SetHomeNewsRow(0, T("НОВОСТИ", "NEWS", "ข่าว"), T("Новости временно недоступны", "News is temporarily unavailable", "ข่าวไม่พร้อมใช้งานชั่วคราว"), T("Попробуйте обновить ленту позже.", "Please try again later.", "โปรดลองอีกครั้งในภายหลัง"), string.Empty);
            ClearHomeNewsRow(1);
            ClearHomeNewsRow(2);
        }

        /// <summary>
        /// A null item clears its slot. A blank tag falls back to the default news label, and every
        /// tag is trimmed and upper-cased invariantly.
        /// </summary>
        private void SetHomeNewsRow(int index, NewsItem item)
        {
            if (item == null)
            {
                ClearHomeNewsRow(index);
                return;
            }

            string tag = string.IsNullOrWhiteSpace(item.Tag) ? T("НОВОСТИ", "NEWS", "ข่าว") : item.Tag.Trim();
            SetHomeNewsRow(index, tag.ToUpperInvariant(), item.Title, item.Content, FormatNewsDate(item.Date), item.ImageUrl);
        }

        /// <summary>
        /// Maps the index to one card's controls: 0 is the update card, 1 the event card and any
        /// other index the notice card. The card is hidden unless the title or content has
        /// non-blank text. Its accessible name is the title, falling back to the tag.
        /// </summary>
        private void SetHomeNewsRow(int index, string tag, string title, string content, string date, string imageUrl = null)
        {
            Button card;
            TextBlock tagBlock;
            TextBlock headline;
            TextBlock text;
            TextBlock dateBlock;
            ColumnDefinition imageColumn;
            Border imageBorder;
            System.Windows.Controls.Image image;
            StackPanel textPanel;

            switch (index)
            {
                case 0:
                    card = HomeNewsCardUpdate;
                    tagBlock = HomeNewsTagUpdate;
                    headline = HomeNewsHeadlineUpdate;
                    text = HomeNewsTextUpdate;
                    dateBlock = HomeNewsDateUpdate;
                    imageColumn = HomeNewsImageColumnUpdate;
                    imageBorder = HomeNewsImageBorderUpdate;
                    image = HomeNewsImageUpdate;
                    textPanel = HomeNewsTextPanelUpdate;
                    break;
                case 1:
                    card = HomeNewsCardEvent;
                    tagBlock = HomeNewsTagEvent;
                    headline = HomeNewsHeadlineEvent;
                    text = HomeNewsTextEvent;
                    dateBlock = HomeNewsDateEvent;
                    imageColumn = HomeNewsImageColumnEvent;
                    imageBorder = HomeNewsImageBorderEvent;
                    image = HomeNewsImageEvent;
                    textPanel = HomeNewsTextPanelEvent;
                    break;
                default:
                    card = HomeNewsCardNotice;
                    tagBlock = HomeNewsTagNotice;
                    headline = HomeNewsHeadlineNotice;
                    text = HomeNewsTextNotice;
                    dateBlock = HomeNewsDateNotice;
                    imageColumn = HomeNewsImageColumnNotice;
                    imageBorder = HomeNewsImageBorderNotice;
                    image = HomeNewsImageNotice;
                    textPanel = HomeNewsTextPanelNotice;
                    break;
            }

            tagBlock.Text = tag ?? string.Empty;
            headline.Text = title ?? string.Empty;
            text.Text = content ?? string.Empty;
            dateBlock.Text = date ?? string.Empty;
            bool hasNews = !string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(content);
            card.Visibility = hasNews ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetName(card, hasNews ? (title ?? tag ?? string.Empty) : string.Empty);
            ApplyHomeNewsImage(imageColumn, imageBorder, image, textPanel, imageUrl);
        }

        /// <summary>
        /// Shows an image only when TryCreateNewsImageUri accepts the URL. The image is decoded at
        /// 224 pixels wide, twice the 112-pixel column. Any exception while building the bitmap
        /// falls through to the hidden-image path below.
        /// </summary>
        private void ApplyHomeNewsImage(ColumnDefinition imageColumn, Border imageBorder, System.Windows.Controls.Image image, StackPanel textPanel, string imageUrl)
        {
            Uri imageUri;
            if (TryCreateNewsImageUri(imageUrl, out imageUri))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.DecodePixelWidth = 224;
                    bitmap.UriSource = imageUri;
                    bitmap.EndInit();
                    // The handler is attached after EndInit. It collapses the column only while
                    // the image still shows this bitmap, so a late failure of a replaced image
                    // cannot hide a newer one.
                    bitmap.DownloadFailed += (sender, args) =>
                    {
                        if (ReferenceEquals(image.Source, bitmap))
                        {
                            image.Source = null;
                            imageColumn.Width = new GridLength(0);
                            imageBorder.Visibility = Visibility.Collapsed;
                        }
                    };

                    image.Source = bitmap;
                    imageColumn.Width = new GridLength(112);
                    imageBorder.Visibility = Visibility.Visible;
                    return;
                }
                catch (Exception)
                {
                }
            }

            // With no image, the column width goes to zero and the border collapses, leaving the
            // row to the text.
            image.Source = null;
            imageColumn.Width = new GridLength(0);
            imageBorder.Visibility = Visibility.Collapsed;
        }
    }
}
