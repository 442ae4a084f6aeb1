/*
 * Runs the launcher home page: news feed, server status rows, external links, game folder choice
 * and the progress display. News and server status are each fetched on a thread-pool task. The
 * result is applied on the UI thread by a continuation scheduled on the captured synchronization
 * context, so the load methods must be called from the UI thread. News loads are ordered by a
 * generation counter so only the latest request updates the view. Status loads are kept from
 * overlapping by a busy flag and keep the last good feed. Server rows and progress visuals are
 * republished only when their visible content actually changes.
 */
using K4os.Hash.xxHash;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Models;
using Updater.UtilsClasses;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Forms = System.Windows.Forms;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace Updater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only for an absolute http or https URL with no user info. A relative value
        /// such as "img/a.png" is resolved against the news JSON URL when configured, else the
        /// update URL. If neither base parses, uri stays null and the result is false.
        /// </summary>
        bool TryCreateNewsImageUri(string imageUrl, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(imageUrl))
                return false;

            var trimmedUrl = imageUrl.Trim();
            // The return value is ignored on purpose: TryCreate leaves uri null on failure, and
            // the next check relies on that.
            Uri.TryCreate(trimmedUrl, UriKind.Absolute, out uri);
            if (uri == null)
            {
                Uri serverUri;
                if (Uri.TryCreate(_updateConfig?.NewsJsonUrl ?? _updateUrl, UriKind.Absolute, out serverUri))
                    Uri.TryCreate(serverUri, trimmedUrl, out uri);
            }
            // Direct and resolved URIs pass the same scheme and user-info test, so an absolute
            // file or ftp link is rejected too.
            return uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && string.IsNullOrEmpty(uri.UserInfo);
        }

        /// <summary>
        /// Blanks one home news slot by writing empty strings and a null image through
        /// SetHomeNewsRow.
        /// </summary>
        private void ClearHomeNewsRow(int index)
        {
            SetHomeNewsRow(index, string.Empty, string.Empty, string.Empty, string.Empty, null);
        }

        /// <summary>
        /// Turns a feed date into a short day-and-month label. Blank input gives an empty string,
        /// and text that does not parse is shown trimmed as is. Parsing uses the invariant culture
        /// and treats a date without a zone as local.
        /// </summary>
        private string FormatNewsDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            DateTime parsedDate;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsedDate))
                return value.Trim();

            // Both arrays are indexed by Month - 1, so each must keep exactly twelve entries in
            // calendar order.
            var ruMonths = new[] { "ЯНВ", "ФЕВ", "МАР", "АПР", "МАЯ", "ИЮН", "ИЮЛ", "АВГ", "СЕН", "ОКТ", "НОЯ", "ДЕК" };
            var thMonths = new[] { "ม.ค.", "ก.พ.", "มี.ค.", "เม.ย.", "พ.ค.", "มิ.ย.", "ก.ค.", "ส.ค.", "ก.ย.", "ต.ค.", "พ.ย.", "ธ.ค." };

            // For example, 2024-03-05 gives "5 МАР" in Russian, with the day not zero-padded,
            // while the fallback below gives "MAR 05".
            if (LangInfo.Lang == Languages.Rus)
                return string.Format("{0} {1}", parsedDate.Day, ruMonths[parsedDate.Month - 1]);
            if (LangInfo.Lang == Languages.Thai)
                return string.Format("{0} {1}", parsedDate.Day, thMonths[parsedDate.Month - 1]);

            return parsedDate.ToString("MMM dd", CultureInfo.InvariantCulture).ToUpperInvariant();
        }

        /// <summary>
        /// Returns at once; the result lands later on the UI thread. The fetch is skipped when a
        /// feed for the current language is already loaded, unless forceReload is set.
        /// </summary>
        private void LoadNewsAsync(bool forceReload = false)
        {
            var currentLang = NewsLangCode;
            if (!forceReload && _isNewsLoaded && _newsLoadedLang == currentLang)
                return;

            // Each call takes a new generation. A continuation whose generation is no longer
            // current returns without touching state, so a slow earlier request cannot overwrite a
            // newer one.
            var generation = Interlocked.Increment(ref _newsLoadGeneration);
            _isNewsLoading = true;
            _isNewsLoaded = false;
            // The home news area is cleared and the loading panel shown before the request, so
            // items from a previous language are not visible while loading.
            ApplyHomeNews(null);
            NewsLoadingPanel.Visibility = Visibility.Visible;
            NewsErrorText.Visibility = Visibility.Collapsed;
            NewsScrollViewer.Visibility = Visibility.Collapsed;

            // Fields are copied into locals so the background task uses the values as of this
            // call.
            var baseUrl = _updateUrl;
            var newsJsonUrl = _updateConfig?.NewsJsonUrl;
            Task.Run(() => DownloadUtils.GetNewsFeed(baseUrl, newsJsonUrl, currentLang))
                .ContinueWith(task =>
                {
                    if (generation != _newsLoadGeneration)
                        return;

                    _isNewsLoading = false;
                    NewsLoadingPanel.Visibility = Visibility.Collapsed;

                    // A faulted or cancelled task is treated like an empty feed and ends in the
                    // error view.
                    var feed = task.Status == TaskStatus.RanToCompletion ? task.Result : null;
                    if (feed != null && feed.News != null && feed.News.Count > 0)
                    {
                        // Null entries are dropped and at most the first 100 are kept before
                        // binding.
                        feed.News = feed.News
                            .Where(item => item != null)
                            .Take(100)
                            .ToList();
                        foreach (var item in feed.News)
                        {
                            Uri validatedImageUri;
                            // Each image URL is replaced by its normalized absolute form or by
                            // null, so the bound template only sees validated http or https
                            // addresses.
                            item.ImageUrl = TryCreateNewsImageUri(item.ImageUrl, out validatedImageUri)
                                ? validatedImageUri.AbsoluteUri : null;
                        }
                        // The loaded flag and language are set only on success, so after an error
                        // the next call fetches again even without forceReload.
                        _cachedNewsFeed = feed;
                        _isNewsLoaded = true;
                        _newsLoadedLang = currentLang;
                        ApplyHomeNews(_cachedNewsFeed);
                        NewsItemsControl.ItemsSource = _cachedNewsFeed.News;
                        NewsScrollViewer.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        ApplyHomeNewsError();
                        NewsErrorText.Visibility = Visibility.Visible;
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// The button path shows a refresh state and disables the button while the request runs;
        /// the timer path refreshes silently.
        /// </summary>
        private void ServerRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadServerStatusAsync(showRefreshState: true);
        }

        private void ServerStatusRefreshTimer_Tick(object sender, EventArgs e)
        {
            LoadServerStatusAsync(showRefreshState: false);
        }

        /// <summary>
        /// The busy flag drops overlapping requests instead of queueing them. It is read and
        /// written only on the UI thread, because the continuation runs on the captured context.
        /// </summary>
        private void LoadServerStatusAsync(bool showRefreshState = false)
        {
            if (_isServerStatusLoading)
                return;

            _isServerStatusLoading = true;
            if (showRefreshState && ServerRefreshButton != null)
                ServerRefreshButton.IsEnabled = false;
            if (showRefreshState && ServerRefreshText != null)
                ServerRefreshText.Text = "…";

            var baseUrl = _updateUrl;
            var statusJsonUrl = _updateConfig?.ServerStatusJsonUrl;
            // The configured status URL and base URL are passed with a list of fallback addresses.
            // How they are tried is decided inside DownloadUtils.GetServerStatus.
            Task.Run(() => DownloadUtils.GetServerStatus(baseUrl, statusJsonUrl, new[]
            {
                "https://patch.game.example/status/server_status.json",
                "https://game.example/client/status/server_status.json",
                OriginServerStatusUrl
            }))
                .ContinueWith(task =>
                {
                    // The flag and button are restored first, so a failed request does not leave
                    // the control disabled.
                    _isServerStatusLoading = false;
                    if (showRefreshState && ServerRefreshButton != null)
                        ServerRefreshButton.IsEnabled = true;
                    ServerStatusFeed feed = null;
                    if (task.Status == TaskStatus.RanToCompletion)
                        feed = task.Result;

                    // A feed with no servers counts as a failure. The cache is replaced only by a
                    // valid feed, so a failure keeps showing the last good data, marked stale.
                    var hasValidFeed = feed != null && feed.Servers != null && feed.Servers.Count > 0;
                    _serverStatusUnavailable = !hasValidFeed;
                    if (hasValidFeed)
                        _cachedServerStatus = feed;
                    var refreshContent = hasValidFeed ? T("ОБНОВИТЬ", "REFRESH", "รีเฟรช") : T("ПОВТОРИТЬ", "RETRY", "ลองใหม่");
                    // Text and tooltip are assigned only when they differ, which avoids redundant
                    // layout and tooltip resets on every timer tick.
                    if (ServerRefreshText != null && !string.Equals(ServerRefreshText.Text, refreshContent, StringComparison.Ordinal))
                        ServerRefreshText.Text = refreshContent;
                    if (ServerRefreshButton != null)
                    {
                        var refreshTooltip = hasValidFeed
                            ? T("Обновить статус серверов", "Refresh server status", "รีเฟรชสถานะเซิร์ฟเวอร์")
                            : T("Не удалось обновить статус. Показаны последние данные.", "Status refresh failed. Showing the last known data.", "รีเฟรชสถานะไม่สำเร็จ กำลังแสดงข้อมูลล่าสุด");
                        if (!string.Equals(ServerRefreshButton.ToolTip as string, refreshTooltip, StringComparison.Ordinal))
                            ServerRefreshButton.ToolTip = refreshTooltip;
                    }
                    ApplyServerStatus(_cachedServerStatus);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Null servers are dropped. Rendering is skipped when the visual signature equals the
        /// previous one.
        /// </summary>
        private void ApplyServerStatus(ServerStatusFeed feed)
        {
            var servers = (feed == null ? null : feed.Servers) ?? new List<ServerStatusItem>();
            servers = servers.Where(s => s != null).ToList();
            var showStale = _serverStatusUnavailable || feed == null;
            var visualSignature = BuildServerStatusVisualSignature(servers, showStale);
            if (string.Equals(_lastServerStatusVisualSignature, visualSignature, StringComparison.Ordinal))
                return;

            _lastServerStatusVisualSignature = visualSignature;

            // The launcher's own server is matched by trimmed code or name, ignoring case. If
            // nothing matches, a placeholder shows it offline with 0 of 10000 players.
            var liveServer = servers.FirstOrDefault(s => string.Equals(s.Code == null ? null : s.Code.Trim(), LauncherServerCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.Name == null ? null : s.Name.Trim(), LauncherServerName, StringComparison.OrdinalIgnoreCase));
            if (liveServer == null)
            {
                liveServer = new ServerStatusItem
                {
                    Code = LauncherServerCode,
                    Name = LauncherServerName,
                    Online = 0,
                    Max = 10000,
                    Status = "offline"
                };
                feed = null;
            }

            // Only slot 0 shows a server; slot 2 is always collapsed.
            SetServerRow(0, liveServer, showStale);
            SetServerRow(2, null, false);
        }

        /// <summary>
        /// Builds the signature in three steps. Each server's trimmed code, name and status plus
        /// its online and max counts are joined with "|". Servers are joined with ";". The language
        /// number, Essence selection and stale flag are then prefixed with "#". For example, one
        /// fresh server gives "&lt;lang&gt;#0#0#X|Name|online|120|500". Language and selection are
        /// included because they change the rendered text even when the data does not.
        /// </summary>
        private string BuildServerStatusVisualSignature(IEnumerable<ServerStatusItem> servers, bool stale)
        {
            var serversSignature = string.Join(";", servers.Select(server => string.Join("|", new[]
            {
                server.Code == null ? string.Empty : server.Code.Trim(),
                server.Name == null ? string.Empty : server.Name.Trim(),
                server.Status == null ? string.Empty : server.Status.Trim(),
                server.Online.ToString(CultureInfo.InvariantCulture),
                server.Max.ToString(CultureInfo.InvariantCulture)
            })));
            return string.Join("#", new[] { ((int)LangInfo.Lang).ToString(CultureInfo.InvariantCulture), _isEssenceSelected ? "1" : "0", stale ? "1" : "0", serversSignature });
        }

        /// <summary>
        /// Index 1 is ignored; 0 targets the first row's controls and any other index the third
        /// row's. A null item collapses the row and sets its grid height to 0.
        /// </summary>
        private void SetServerRow(int index, ServerStatusItem item, bool stale)
        {
            if (index == 1)
                return;

            Grid row;
            RowDefinition rowDef;
            TextBlock code;
            TextBlock name;
            TextBlock status;
            TextBlock players;
            if (index == 0)
            {
                row = ServerRow1;
                rowDef = ServerRowDef1;
                code = ServerCode1;
                name = ServerName1;
                status = ServerStatus1;
                players = ServerPlayers1;
            }
            else
            {
                row = ServerRow3;
                rowDef = ServerRowDef3;
                code = ServerCode3;
                name = ServerName3;
                status = ServerStatus3;
                players = ServerPlayers3;
            }

            if (item == null)
            {
                row.Visibility = Visibility.Collapsed;
                rowDef.Height = new GridLength(0);
                return;
            }

            row.Visibility = Visibility.Visible;
            rowDef.Height = new GridLength(index < 2 ? 63 : 0);
            // Slot 0 always shows PvpServerDisplayName, whatever name the feed holds.
            var displayName = string.IsNullOrWhiteSpace(item.Name) ? LauncherServerName : item.Name.Trim();
            if (index == 0)
                displayName = PvpServerDisplayName;
            // The short code keeps the first two letters or digits of the trimmed code,
            // uppercased, so " r-1 " gives "R1". With no code it filters the display name's first
            // character. If filtering leaves nothing, as with code "--", that first character is
            // used unfiltered.
            var shortCode = new string((string.IsNullOrWhiteSpace(item.Code)
                ? displayName.Substring(0, 1)
                : item.Code.Trim()).Where(char.IsLetterOrDigit).Take(2).ToArray()).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(shortCode))
                shortCode = displayName.Substring(0, 1).ToUpperInvariant();

            // A missing or non-positive max falls back to 10000 for slot 0 and to 0 elsewhere.
            var maxPlayers = item.Max > 0 ? item.Max : (index == 0 ? 10000 : 0);
            var statusCode = GetServerStatusCode(item, stale, maxPlayers);
            var visiblePlayers = statusCode == "offline" ? 0 : Math.Max(0, item.Online);
            // The shown count is multiplied by DisplayedOnlineMultiplier and clamped to
            // int.MaxValue instead of overflowing. Offline servers and negative counts show 0.
            var weightedPlayers = visiblePlayers > int.MaxValue / DisplayedOnlineMultiplier
                ? int.MaxValue
                : visiblePlayers * DisplayedOnlineMultiplier;
            code.Text = shortCode;
            name.Text = displayName;
            status.Text = GetServerStatusText(statusCode);
            status.Foreground = GetServerStatusBrush(statusCode);
            // The coming-soon and unknown states hide the player count entirely.
            players.Text = statusCode == "comingsoon" || statusCode == "unknown" ? string.Empty : string.Format("{0} / {1}", weightedPlayers, maxPlayers);
            players.Visibility = statusCode == "comingsoon" || statusCode == "unknown" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // The first row also colours the live status dot and the hero panel (unless Essence is
            // selected), then refreshes the info panel.
            if (index == 0)
            {
                if (LiveServerStatusDot != null)
                    LiveServerStatusDot.Fill = status.Foreground;
                if (!_isEssenceSelected && HeroServerStateText != null)
                {
                    HeroServerStateText.Text = status.Text;
                    HeroServerStateText.Foreground = status.Foreground;
                    HeroStatusDot.Fill = status.Foreground;
                    HeroServerPlayersText.Text = players.Text;
                }
                ApplyServerInfoPanel();
            }
        }

        /// <summary>
        /// Stale data always maps to "unknown". Otherwise the status is trimmed, lowercased and its
        /// aliases mapped to one code each. An empty status with a positive max counts as busy at
        /// 80 percent rounded up; max 500 needs 400 online. Other empty statuses are online, and
        /// unrecognized text is unknown.
        /// </summary>
        private string GetServerStatusCode(ServerStatusItem item, bool stale, int max)
        {
            if (stale)
                return "unknown";

            var status = item.Status == null ? string.Empty : item.Status.Trim().ToLowerInvariant();
            if (status == "comingsoon" || status == "coming-soon" || status == "soon")
                return "comingsoon";
            if (status == "offline" || status == "down")
                return "offline";
            if (status == "maintenance" || status == "maint" || status == "repair")
                return "maintenance";
            if (status == "busy" || status == "full")
                return "busy";
            if (string.IsNullOrEmpty(status) && max > 0 && item.Online >= (int)Math.Ceiling(max * 0.8))
                return "busy";
            return string.IsNullOrEmpty(status) || status == "online" || status == "up" ? "online" : "unknown";
        }

        /// <summary>
        /// Any code not listed here, including "online", gets the online label; T takes Russian,
        /// English and Thai text in that order.
        /// </summary>
        private string GetServerStatusText(string status)
        {
            if (status == "unknown")
                return T("НЕТ ДАННЫХ", "UNAVAILABLE", "ไม่มีข้อมูล");
            if (status == "comingsoon")
                return T("СКОРО", "COMING SOON", "เร็ว ๆ นี้");
            if (status == "busy")
                return T("ЗАНЯТ", "BUSY", "หนาแน่น");
            if (status == "maintenance")
                return T("ТЕХ", "MAINT", "ปิด");
            if (status == "offline")
                return T("ОФФ", "OFF", "ออฟ");
            return T("ОНЛАЙН", "ONLINE", "ออนไลน์");
        }

        /// <summary>
        /// A new brush is parsed on each call; unknown and offline share gray so stale data never
        /// looks online.
        /// </summary>
        private System.Windows.Media.Brush GetServerStatusBrush(string status)
        {
            string hex;
            switch (status)
            {
                case "comingsoon":
                    hex = "#B879FF"; // purple coming soon
                    break;
                case "busy":
                    hex = "#F0A51F"; // gold busy
                    break;
                case "maintenance":
                    hex = "#C95454"; // muted red maintenance
                    break;
                case "offline":
                    hex = "#8E8A84"; // muted gray offline
                    break;
                case "unknown":
                    hex = "#8E8A84"; // stale local data, not a false green state
                    break;
                default:
                    hex = "#57D34D"; // online green
                    break;
            }
            return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Each link button acts only when its configured link is non-empty; OpenExternalLink then
        /// validates the link.
        /// </summary>
        private void Registration_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.RegLink))
            {
                OpenExternalLink(_updateConfig.RegLink);
            }
        }

        private void FeatureMoreButton_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalLink(ProjectDescriptionUrl);
        }

        /// <summary>
        /// Accepts only absolute http or https URLs with no user info. Any other input, or a
        /// failure to start the shell, is reported through ShowLauncherError with the exception
        /// message instead of being thrown.
        /// </summary>
        private void OpenExternalLink(string url)
        {
            try
            {
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                    (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
                    !string.IsNullOrEmpty(uri.UserInfo))
                    throw new InvalidDataException(T("Ссылка недоступна.", "This link is unavailable.", "ลิงก์นี้ไม่พร้อมใช้งาน"));

                // UseShellExecute hands the URL to the system's default handler, normally the
                // browser.
                Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowLauncherError(ex.Message);
            }
        }

        private void Site_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.SiteLink))
            {
                OpenExternalLink(_updateConfig.SiteLink);
            }
        }

        private void Discord_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.DiscordLink))
            {
                OpenExternalLink(_updateConfig.DiscordLink);
            }
        }

        private void YouTube_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.YouTubeLink))
            {
                OpenExternalLink(_updateConfig.YouTubeLink);
            }
        }

        private void Forum_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.ForumLink))
            {
                OpenExternalLink(_updateConfig.ForumLink);
            }
        }

        private void Supp_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.SupportLink))
            {
                OpenExternalLink(_updateConfig.SupportLink);
            }
        }

        private void FileButton_Click(object sender, RoutedEventArgs e)
        {
            ChooseFolder();
        }

        /// <summary>
        /// Ignored while busy, before initialization or while closing; Essence mode uses its own
        /// folder picker.
        /// </summary>
        private void ChooseFolder()
        {
            if (IsBusy || !_isInitialized || _isClosingRequested)
                return;

            if (IsEssenceActive)
            {
                ChooseEssenceFolder();
                return;
            }

            if (!ChooseAndSaveGameDirectory())
                return;

            // Repeats until a directory works or the user cancels the picker. If the path leads to
            // a game-root launcher, that redirect ends the loop; otherwise a quick update starts.
            // On an error the message is shown and a new directory is requested.
            while (true)
            {
                try
                {
                    if (RedirectToGameRootLauncherIfNeeded(SavePath))
                        break;

                    StartUpdateTask(UpdateTypes.Quick, true);
                    break;
                }
                catch (Exception ex)
                {
                    ShowGameDirectoryError(SavePath, ex);

                    if (!ChooseAndSaveGameDirectory())
                        break;
                }
            }
        }

        private void Telegram_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_updateConfig.TelegramLink))
            {
                OpenExternalLink(_updateConfig.TelegramLink);
            }
        }

        /// <summary>
        /// The width is stored only when positive, so a zero width during layout does not collapse
        /// the file bar; ProgressFileWidth is then re-notified.
        /// </summary>
        private void ProgressContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var grid = sender as Grid;
            if (grid != null && grid.ActualWidth > 0)
            {
                _progressBarContainerWidth = grid.ActualWidth;
                OnPropertyChanged("ProgressFileWidth");
            }
        }

        // Publish only real visual steps and update the one text field in place.
        void RefreshProgressVisuals(bool force = false)
        {
            // The fill scale is quantized to steps of 1/400, so 0.5 and 0.5012 both give 200 and
            // raise no notification. The percentage is compared separately.
            var fillScale = ProgressFullScale;
            var percentage = CalculateBoundedPercentage(_progressFull, MaxProgressFull, IsUpdateCompleted);
            var fillBucket = (int)Math.Round(fillScale * 400.0);
            var fillChanged = force || fillBucket != _lastRenderedProgressBucket;
            var percentageChanged = force || percentage != _lastRenderedProgressPercent;
            if (!fillChanged && !percentageChanged)
                return;

            if (fillChanged)
            {
                _lastRenderedProgressBucket = fillBucket;
                OnPropertyChanged("ProgressFull");
                OnPropertyChanged("ProgressFullScale");
            }

            if (percentageChanged)
            {
                _lastRenderedProgressPercent = percentage;
                UpdateProgressUI(percentage);
            }
        }

        /// <summary>
        /// Returns 0 for a non-positive maximum or for non-finite or non-positive progress.
        /// Otherwise it floors the ratio, clamped to 0 to 1, times 100. The result is capped at 99
        /// unless allowComplete, so 1000 of 1000 shows 99 until the update is marked complete.
        /// </summary>
        static int CalculateBoundedPercentage(double progress, double maximum, bool allowComplete)
        {
            if (maximum <= 0 || double.IsNaN(progress) || double.IsInfinity(progress) || progress <= 0)
                return 0;

            var value = (int)Math.Floor(Math.Max(0, Math.Min(1, progress / maximum)) * 100.0);
            return allowComplete ? Math.Max(0, Math.Min(100, value)) : Math.Max(0, Math.Min(99, value));
        }

        /// <summary>
        /// Writes the percentage with invariant digits, so 42 gives "42%", and only when the text
        /// differs.
        /// </summary>
        void UpdateProgressUI(int percentage)
        {
            if (ProgressText == null)
                return;

            var text = percentage.ToString(CultureInfo.InvariantCulture) + "%";
            if (!string.Equals(ProgressText.Text, text, StringComparison.Ordinal))
                ProgressText.Text = text;
        }
    }
}
