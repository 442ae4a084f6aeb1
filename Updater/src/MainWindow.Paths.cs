/*
 * Holds the window's bindable state for the client paths, busy, pause and completion flags, status
 * text and the two progress bars. Most setters compare against the stored value first and then
 * raise change notifications for the property and for any property computed from it, such as
 * InfoText, ProgressFileWidth or CanChangeGameDirectory. IsBusy, IsUpdateCompleted, ProgressFull
 * and MaxProgressFull all go through UpdateProgressActivityState, which decides whether the
 * progress text pulses. ProgressText_Loaded builds that animation once, and
 * UpdateProgressAnimation starts or stops it. IsPaused also drives _pauseGate, which the download
 * and install workers wait on.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Properties;
using Updater.UtilsClasses;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace Updater
{
    public partial class MainWindow
    {
        /// <summary>
        /// IsDownload, IsUnpacking and IsQuestion are plain wrappers over their fields and raise no
        /// change notification. Code reads them directly, as the download speed timer does with
        /// IsDownload.
        /// </summary>
        public bool IsDownload
        {
            get { return _isDownloadFlag; }
            set { _isDownloadFlag = value; }
        }
        public bool IsUnpacking
        {
            get { return _isUnpackingFlag; }
            set { _isUnpackingFlag = value; }
        }
        public bool IsQuestion
        {
            get { return _isQuestion; }
            set { _isQuestion = value; }
        }

        /// <summary>
        /// Besides its own notification, the setter also notifies GameClientPath and rewrites the
        /// path text boxes at once, so the displayed install folder follows the new value without
        /// waiting for a binding.
        /// </summary>
        public string SavePath
        {
            get { return _savePath; }
            set
            {
                _savePath = value;
                OnPropertyChanged("SavePath");
                OnPropertyChanged("GameClientPath");
                RefreshPathFields();
            }
        }

        public string LauncherPath
        {
            get { return GetCurrentLauncherPath(); }
        }

        /// <summary>
        /// Returns ActiveGameRoot when it has content. A null or whitespace root becomes an empty
        /// string, so text boxes and tooltips never receive null.
        /// </summary>
        public string GameClientPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ActiveGameRoot))
                {
                    return ActiveGameRoot;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Copies both paths into the text boxes and their tooltips directly. The null checks let
        /// it run before the named controls exist. Any exception is swallowed, so a display failure
        /// never interrupts the path change that called it.
        /// </summary>
        private void RefreshPathFields()
        {
            try
            {
                var launcherPath = LauncherPath ?? string.Empty;
                var gamePath = GameClientPath ?? string.Empty;

                if (LauncherPathTextBox != null)
                {
                    LauncherPathTextBox.Text = launcherPath;
                    LauncherPathTextBox.ToolTip = launcherPath;
                }

                if (InstallPathTextBox != null)
                {
                    InstallPathTextBox.Text = gamePath;
                    InstallPathTextBox.ToolTip = gamePath;
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Setting the same value returns early, so notifications and command requery run only on a
        /// real change. CanChangeGameDirectory is notified because it is computed from IsBusy.
        /// InvalidateRequerySuggested makes bound commands re-evaluate whether they can execute.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value) return;

                _isBusy = value;
                OnPropertyChanged("IsBusy");
                OnPropertyChanged("CanChangeGameDirectory");
                UpdateProgressActivityState();
                RefreshProgressVisuals(true);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool CanChangeGameDirectory
        {
            // The game folder can change only when the launcher is idle and not closing.
            get { return !IsBusy && !_isClosingRequested; }
        }

        /// <summary>
        /// The setter is private, so pausing and resuming go only through this class. Equal values
        /// return early, which keeps the gate from being reset or set again for nothing.
        /// </summary>
        public bool IsPaused
        {
            get { return _isPaused; }
            private set
            {
                if (_isPaused == value) return;
                _isPaused = value;
                // The pause gate is closed while paused; workers blocked in WaitIfPaused continue
                // once it is set again.
                if (_isPaused) _pauseGate.Reset(); else _pauseGate.Set();
                OnPropertyChanged("IsPaused");
                UpdatePauseButtonText();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Besides notifying, a change refreshes the start button text and re-evaluates the pulse
        /// animation. It also matters to ProgressFullScale, which caps the bar at 99% until this is
        /// true.
        /// </summary>
        public bool IsUpdateCompleted
        {
            get { return _isUpdateCompleted; }
            set
            {
                if (_isUpdateCompleted == value) return;

                _isUpdateCompleted = value;
                OnPropertyChanged("IsUpdateCompleted");
                RefreshStartButtonText();
                UpdateProgressActivityState();
                RefreshProgressVisuals(true);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public ICommand ExitCommand { get; set; }
        public ICommand TrayCommand { get; set; }
        public ICommand OpenFromTrayCommand { get; set; }
        public ICommand CancelCommand { get; set; }

        public ICommand QuickCommand { get; set; }
        public ICommand FullCommand { get; set; }
        public ICommand StartCommand { get; set; }
        public ICommand VerifyCommand { get; set; }

        /// <summary>
        /// The setter does not compare values, so assigning the same LocString still notifies.
        /// InfoText is notified too, because it is read from _info.
        /// </summary>
        public LocString Info
        {
            get
            {
                return _info;
            }
            set
            {
                _info = value;
                OnPropertyChanged("Info");
                OnPropertyChanged("InfoText");
            }
        }

        /// <summary>
        /// Yields the LocString's text for the current language, or an empty string when Info is
        /// null.
        /// </summary>
        public string InfoText
        {
            get
            {
                return _info?.GetLocStr ?? "";
            }
        }

        /// <summary>
        /// The download speed timer writes this through the dispatcher, and the end of a download
        /// run clears it to an empty string.
        /// </summary>
        public string DownloadSpeed
        {
            get
            {
                return _downloadSpeed;
            }
            set
            {
                _downloadSpeed = value;
                OnPropertyChanged("DownloadSpeed");
            }
        }

        /// <summary>
        /// Like Info, this notifies both the LocString and its derived text. No equality check is
        /// made, because the text changes with every throttled progress tick.
        /// </summary>
        public LocString DownloadInfo
        {
            get
            {
                return _downloadInfo;
            }
            set
            {
                _downloadInfo = value;
                OnPropertyChanged("DownloadInfo");
                OnPropertyChanged("DownloadInfoText");
            }
        }

        public string DownloadInfoText
        {
            get
            {
                return _downloadInfo?.GetLocStr ?? "";
            }
        }

        public string UpdaterVersion { get { return DISPLAY_VERSION; } }
        /// <summary>
        /// Built with T, so the value is fixed in the language current when it is read.
        /// RefreshAllBindings notifies VersionText after a language switch so the label is rebuilt.
        /// </summary>
        public string VersionText { get { return T("Версия", "Version", "เวอร์ชัน") + ": " + DISPLAY_VERSION + " (" + LauncherServerCode + ")"; } }

        /// <summary>
        /// Unlike ProgressFile, this setter raises no property notification of its own. It hands
        /// the change to UpdateProgressActivityState and RefreshProgressVisuals, passing false.
        /// </summary>
        public double ProgressFull
        {
            get { return _progressFull; }
            set
            {
                // Changes below 0.0001 are ignored, which avoids redrawing on every tiny progress
                // update.
                if (Math.Abs(_progressFull - value) < 0.0001) return;
                _progressFull = value;
                UpdateProgressActivityState();
                RefreshProgressVisuals(false);
            }
        }

        public bool ShouldAnimateProgress
        {
            get { return _shouldAnimateProgress; }
        }

        /// <summary>
        /// Returns early when the state is unchanged, so the frequent progress updates do not
        /// restart the animation each time.
        /// </summary>
        private void UpdateProgressActivityState()
        {
            // The progress text pulses only while busy and not yet complete.
            var shouldAnimate = IsBusy && !IsUpdateCompleted;
            if (_shouldAnimateProgress == shouldAnimate)
            {
                return;
            }

            _shouldAnimateProgress = shouldAnimate;
            OnPropertyChanged("ShouldAnimateProgress");
            UpdateProgressAnimation();
        }

        /// <summary>
        /// Runs when the text element loads and creates the animation once. The animation goes from
        /// 0.82 to 1 opacity over 1.1 s, reverses, and repeats forever, so one full pulse takes 2.2
        /// s. UpdateProgressAnimation then applies the current busy state.
        /// </summary>
        private void ProgressText_Loaded(object sender, RoutedEventArgs e)
        {
            ProgressText.Opacity = 1;

            // When the system turns client-area animations off, the text stays at full opacity and
            // no animation is created.
            if (!SystemParameters.ClientAreaAnimation)
            {
                return;
            }

            _progressOpacityAnimation = new System.Windows.Media.Animation.DoubleAnimation(
                0.82,
                1,
                TimeSpan.FromSeconds(1.1));
            _progressOpacityAnimation.AutoReverse = true;
            _progressOpacityAnimation.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            _progressOpacityAnimation.EasingFunction = new System.Windows.Media.Animation.SineEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
            };
            UpdateProgressAnimation();
        }

        /// <summary>
        /// Passing null to BeginAnimation removes any running opacity animation, and the opacity is
        /// then reset to 1. SnapshotAndReplace continues from the current animated value instead of
        /// jumping. If starting the animation fails, the text is simply left fully opaque.
        /// </summary>
        private void UpdateProgressAnimation()
        {
            if (ProgressText == null)
            {
                return;
            }

            if (!SystemParameters.ClientAreaAnimation || !_shouldAnimateProgress || _progressOpacityAnimation == null)
            {
                ProgressText.BeginAnimation(OpacityProperty, null);
                ProgressText.Opacity = 1;
                return;
            }

            try
            {
                ProgressText.BeginAnimation(
                    OpacityProperty,
                    _progressOpacityAnimation,
                    System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
            }
            catch
            {
                ProgressText.Opacity = 1;
            }
        }

        /// <summary>
        /// Returns the fraction from 0 to 1 of files done. For example, 20 of 40 files gives 0.5,
        /// and 40 of 40 gives 0.99 until IsUpdateCompleted is set. A maximum of 0 or less gives 0,
        /// which avoids dividing by zero.
        /// </summary>
        public double ProgressFullScale
        {
            get
            {
                if (MaxProgressFull <= 0) return 0;
                var scale = Math.Max(0, Math.Min(1, _progressFull / MaxProgressFull));
                // The bar is held at 99% until the update is marked complete, so a full bar never
                // shows while installation is still finishing.
                if (!IsUpdateCompleted && scale >= 1)
                {
                    return 0.99;
                }

                return scale;
            }
        }

        public double ProgressFile
        {
            get { return _progressFile; }
            set
            {
                if (Math.Abs(_progressFile - value) < 0.0001) return;
                _progressFile = value;
                OnPropertyChanged("ProgressFile");
                OnPropertyChanged("ProgressFileWidth");
            }
        }

        /// <summary>
        /// Converts file progress into a pixel width. For example, a 300-pixel container with
        /// progress 50 of a maximum of 100 gives 150. The scale is clamped, so the width never
        /// exceeds the container.
        /// </summary>
        public double ProgressFileWidth
        {
            get
            {
                if (MaxProgressFile <= 0) return 0;
                var scale = Math.Max(0, Math.Min(1, _progressFile / MaxProgressFile));

                return (_progressBarContainerWidth * scale);
            }
        }

        /// <summary>
        /// A new maximum changes the computed bar width, so ProgressFileWidth is notified along
        /// with MaxProgressFile.
        /// </summary>
        public double MaxProgressFile
        {
            get { return _maxProgressFile; }
            set
            {
                if (Math.Abs(_maxProgressFile - value) < 0.0001) return;
                _maxProgressFile = value;
                OnPropertyChanged("MaxProgressFile");
                OnPropertyChanged("ProgressFileWidth");
            }
        }

        /// <summary>
        /// The maximum is set at the start of each download run to the file count.
        /// </summary>
        public double MaxProgressFull
        {
            get { return _maxProgressFull; }
            set
            {
                if (Math.Abs(_maxProgressFull - value) < 0.0001) return;
                _maxProgressFull = value;
                OnPropertyChanged("MaxProgressFull");
                // Resetting the cached rendered percent and bucket forces the next refresh to
                // redraw for the new maximum.
                _lastRenderedProgressPercent = -1;
                _lastRenderedProgressBucket = -1;
                UpdateProgressActivityState();
                RefreshProgressVisuals(true);
            }
        }

        /// <summary>
        /// Notifies only when the value actually changes.
        /// </summary>
        public bool IsSearching
        {
            get { return _isSearching; }
            set
            {
                if (_isSearching != value)
                {
                    _isSearching = value;
                    OnPropertyChanged("IsSearching");
                }
            }
        }

        /// <summary>
        /// Raised through OnPropertyChanged for the names used throughout this class, including
        /// derived ones such as InfoText and ProgressFileWidth.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
