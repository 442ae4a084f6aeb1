/*
 * Startup validates and, if needed, resets the user settings before any UI work, then swaps in a
 * fixed color theme. A repair pass runs first, then a forced settings read that turns a load
 * failure into a backup and reload, then one notice if any file was moved, then base startup and
 * brush replacement. Any exception escaping this path shows an error box and ends the process with
 * exit code 1, while later UI-thread exceptions go to the dispatcher handler.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Updater.Properties;

namespace Updater
{
    // Объявление partial класса App, унаследованного от Application
    public partial class App : Application
    {
        #region Методы
            // Переопределяем метод запуска приложения
            protected override void OnStartup(StartupEventArgs e)
            {
                // The outer try covers repair, settings reads and theme setup, so a rethrown
                // configuration error also ends in the startup error box below.
                try
                {
                    // Защищает от первого чтения user.config, которое может быть битым.
                    // Операция ничего не делает, когда config-файл отсутствует или валиден.
                    string localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                    // The assembly version string is matched against per-version settings folder
                    // names, so only the current version's files are inspected.
                    string launcherVersion = typeof(App).Assembly.GetName().Version.ToString();
                    LauncherConfigRepairReport configRepair = LauncherUserConfigRepair.Repair(localAppData, launcherVersion);

                    // Repair only checks XML shape and two integer values; a file it passes can
                    // still be rejected by the real settings loader, which this block catches on
                    // the first read.
                    try
                    {
                        ReadUserSettings();
                    }
                    catch (System.Configuration.ConfigurationErrorsException configurationError)
                    {
                        // Null means the error named no settings file inside the expected folder
                        // layout, or that file is already gone, so the original error is rethrown.
                        string backupPath = LauncherUserConfigRepair.BackupReportedConfig(configurationError, localAppData, launcherVersion);
                        if (backupPath == null)
                        {
                            throw;
                        }

                        // Recording the move here lets the single notice below cover files moved
                        // by either the repair pass or this fallback.
                        configRepair.BackupPaths.Add(backupPath);
                        // Reload drops cached values; with the damaged file moved away, the second
                        // read falls back to defaults instead of throwing again.
                        Updater.Properties.Settings.Default.Reload();
                        ReadUserSettings();
                    }

                    // The notice appears only when at least one file was moved; a missing or valid
                    // settings file produces no dialog.
                    if (configRepair.BackupPaths.Count > 0)
                    {
                        System.Windows.MessageBox.Show(
                            "Damaged launcher settings were backed up and reset. Game files were not changed. You may need to select your language again.\n\nซ่อมแซมการตั้งค่าลอนเชอร์แล้ว ไฟล์เกมไม่ได้เปลี่ยน อาจต้องเลือกภาษาอีกครั้ง",
                            "RaldaRa",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Asterisk);
                    }

                    // Base startup runs only after the settings have loaded successfully.
                    base.OnStartup(e);
                    ApplyBrandColors();
                }
                catch (Exception ex)
                {
                    // Откроет пугающе красное окошко, если что-то пойдёт не так
                    MessageBox.Show(
                        "Ошибка запуска приложения:\n" + ex.Message + "\n\nStack:\n" + ex.StackTrace,
                        "Startup Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    // Environment.Exit ends the process directly with a nonzero code instead of
                    // returning to the WPF message loop.
                    Environment.Exit(1);
                }
            }

            private static void ReadUserSettings()
            {
                // Reading these properties forces the settings provider to load and parse the user
                // file, which is where a malformed file raises ConfigurationErrorsException; the
                // discards keep only that side effect.
                _ = Updater.Properties.Settings.Default.Lang;
                _ = Updater.Properties.Settings.Default.SavePath;
                _ = Updater.Properties.Settings.Default.DownloadThreadCount;
            }

            private void ApplyBrandColors()
            {
                // Assigning by key replaces any existing entry in the application-wide dictionary;
                // elements that resolve these keys dynamically pick up the new brushes.
                ResourceDictionary resources = Application.Current.Resources;

                resources["PrimaryBackground"] = new SolidColorBrush(ParseColor("#070A10"));
                resources["SecondaryBackground"] = new SolidColorBrush(ParseColor("#101720"));
                resources["AccentPurple"] = new SolidColorBrush(ParseColor("#B88951"));
                resources["AccentCyan"] = new SolidColorBrush(ParseColor("#2D8CFF"));
                resources["TextPrimary"] = new SolidColorBrush(ParseColor("#FFFFFF"));
                resources["TextSecondary"] = new SolidColorBrush(ParseColor("#E8DCC8"));
                resources["TextMuted"] = new SolidColorBrush(ParseColor("#8B7E6A"));
                resources["BorderColor"] = new SolidColorBrush(ParseColor("#3A3228"));
                resources["DangerColor"] = new SolidColorBrush(ParseColor("#C74440"));
                resources["SuccessColor"] = new SolidColorBrush(ParseColor("#6B8E23"));
                resources["SpeedTextBrush"] = new SolidColorBrush(ParseColor("#2D8CFF"));
                resources["ProgressGlowBrush"] = new SolidColorBrush(ParseColor("#2D8CFF"));
                resources["ScrollThumbBrush"] = CreateHorizontalGradient("#B88951", "#F3D18A");
                resources["ScrollThumbHoverBrush"] = CreateHorizontalGradient("#F3D18A", "#FFFFFF");
                resources["ProgressTextBrush"] = CreateVerticalGradient("#D6F0FF", "#E5B16B");
                resources["FileProgressBarBrush"] = CreateHorizontalGradient3("#1656A6", "#2D8CFF", "#E5B16B");
                resources["FullProgressBarBrush"] = CreateHorizontalGradient3("#1656A6", "#2D8CFF", "#E5B16B");
            }

            private static Color ParseColor(string hex)
            {
                // ColorConverter accepts #RRGGBB and #AARRGGBB strings; an unparsable literal
                // throws, and during startup that lands in the outer catch.
                return (Color)ColorConverter.ConvertFromString(hex);
            }

            private static LinearGradientBrush CreateHorizontalGradient(string startColor, string endColor)
            {
                // Angle 0 places the start color at the left edge and the end color at the right
                // edge.
                return new LinearGradientBrush(ParseColor(startColor), ParseColor(endColor), 0);
            }

            private static LinearGradientBrush CreateVerticalGradient(string startColor, string endColor)
            {
                // Angle 90 turns the gradient so it runs from the top edge to the bottom edge.
                return new LinearGradientBrush(ParseColor(startColor), ParseColor(endColor), 90);
            }

            private static LinearGradientBrush CreateHorizontalGradient3(string startColor, string midColor, string endColor)
            {
                // Start and end points are relative to the element bounds, so the three stops sit
                // at the left edge, the horizontal center and the right edge at any width.
                return new LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(1, 0),
                    GradientStops =
                {
                    new GradientStop(ParseColor(startColor), 0.0),
                    new GradientStop(ParseColor(midColor), 0.5),
                    new GradientStop(ParseColor(endColor), 1.0)
                }
                };
            }

            /// <summary>
            /// Обработчик необработанных исключений в основном потоке.
            /// </summary>
            /// <param name="sender">Отправитель события (объект, вызвавший событие).</param>
            /// <param name="e">Аргументы события, содержащие информацию об исключении.</param>
            private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
            {
                MessageBox.Show($"Необработанная ошибка:\n{e.Exception.Message}\n\nStack:\n{e.Exception.StackTrace}",
                                "Unhandled Exception",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the message
                // box instead of letting WPF terminate it.
                e.Handled = true;
            }
        #endregion
    }
}
